using Avalonia;
using Avalonia.Controls;
using Avalonia.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Eltador.AvaloniaTheme
{
    public enum ResizeGripDirection
    {
        None,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left,
        TopLeft
    }

    public static class EltadorWindow
    {
        /// <summary>
        /// The top level that holds the visual, or null when it is not shown.
        /// </summary>
        public static TopLevel? GetWindow(Visual visual) => TopLevel.GetTopLevel(visual);
    }

    public static class SystemSounds
    {
        public static void PlayAlert() => Console.Beep();
    }

    public static class CollectionChangedWeakEventManager
    {
        private static readonly ConditionalWeakTable<object, List<object>> Subscribers = new();

        /// <summary>
        /// Subscribes without the source keeping the handler alive; the handler lives as long as
        /// the owner.
        /// </summary>
        public static void AddHandler(INotifyCollectionChanged source, NotifyCollectionChangedEventHandler handler, object owner)
        {
            var subscriber = new WeakEventSubscriber<NotifyCollectionChangedEventArgs>();
            subscriber.Event += (sender, _, e) => handler(sender, e);
            WeakEvents.CollectionChanged.Subscribe(source, subscriber);
            Subscribers.GetOrCreateValue(owner).Add(subscriber);
        }
    }
}
