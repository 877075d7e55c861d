using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Eltador.AvaloniaTheme
{
    /// <summary>
    /// A command that asks the target element, or its nearest ancestor with a class binding for
    /// it, whether it can run and what it does, by raising bubbling routed events.
    /// </summary>
    public class RoutedCommand : ICommand
    {
        /// <summary>
        /// This list keeps every command alive for the process so that InvalidateRequerySuggested
        /// can reach it. Commands are never removed.
        /// </summary>
        private static readonly List<RoutedCommand> Commands = new();

        private static readonly RoutedEvent<ExecutedRoutedEventArgs> ExecutedEvent =
            RoutedEvent.Register<ExecutedRoutedEventArgs>("Executed", RoutingStrategies.Bubble, typeof(RoutedCommand));

        private static readonly RoutedEvent<CanExecuteRoutedEventArgs> CanExecuteEvent =
            RoutedEvent.Register<CanExecuteRoutedEventArgs>("CanExecute", RoutingStrategies.Bubble, typeof(RoutedCommand));

        /// <summary>
        /// The reference is weak so that a focused element removed from the tree can still be
        /// collected.
        /// </summary>
        private static WeakReference<Interactive>? _focusedElement;

        static RoutedCommand()
        {
            // This class handler on every Interactive tracks the last element to receive focus.
            // That element is the target for the parameter-only ICommand calls.
            InputElement.GotFocusEvent.AddClassHandler<Interactive>((_, e) =>
                _focusedElement = e.Source is Interactive source ? new(source) : null);
        }

        public RoutedCommand(string name, Type? ownerType)
        {
            Name = name;
            Commands.Add(this);
        }

        public string Name { get; }

        public event EventHandler? CanExecuteChanged;

        public static void RegisterClassBinding<T>(CommandBinding binding) where T : Interactive
        {
            CanExecuteEvent.AddClassHandler<T>((sender, e) =>
            {
                // Every binding registered on T sees the events of every command, so each one
                // filters by command.
                if(e.Command != binding.Command)
                {
                    return;
                }

                // The result is set to true before the optional callback. A binding without a
                // callback is therefore always executable, and the callback can set it to false.
                e.CanExecute = true;
                binding.CanExecute?.Invoke(sender, e);
                // Marking the event handled stops the bubble, so the nearest ancestor with a
                // binding decides and outer bindings are not asked.
                e.Handled = true;
            });
            ExecutedEvent.AddClassHandler<T>((sender, e) =>
            {
                if(e.Command != binding.Command)
                {
                    return;
                }

                binding.Executed(sender, e);
                e.Handled = true;
            });
        }

        /// <summary>
        /// Raises ICommand.CanExecuteChanged of every routed command.
        /// </summary>
        public static void InvalidateRequerySuggested()
        {
            foreach(var command in Commands)
            {
                command.CanExecuteChanged?.Invoke(command, EventArgs.Empty);
            }
        }

        /// <summary>
        /// False when no class binding on the target or its ancestors answers.
        /// </summary>
        public bool CanExecute(object? parameter, Interactive? target)
        {
            // A null target, for example when nothing has had focus, can never execute.
            if(target == null)
            {
                return false;
            }

            var args = new CanExecuteRoutedEventArgs(CanExecuteEvent, this, parameter);
            target.RaiseEvent(args);
            return args.CanExecute;
        }

        public void Execute(object? parameter, Interactive? target)
        {
            if(CanExecute(parameter, target))
            {
                // target cannot be null here because CanExecute returns false for null.
                target!.RaiseEvent(new ExecutedRoutedEventArgs(ExecutedEvent, this, parameter));
            }
        }

        /// <summary>
        /// Plain ICommand callers have no target, so they act on the last focused element.
        /// </summary>
        bool ICommand.CanExecute(object? parameter) => CanExecute(parameter, FocusedElement);

        void ICommand.Execute(object? parameter) => Execute(parameter, FocusedElement);

        private static Interactive? FocusedElement =>
            _focusedElement != null && _focusedElement.TryGetTarget(out var element) ? element : null;
    }

    public class CommandBinding
    {
        public CommandBinding(RoutedCommand command, EventHandler<ExecutedRoutedEventArgs> executed,
            EventHandler<CanExecuteRoutedEventArgs>? canExecute)
        {
            Command = command;
            Executed = executed;
            CanExecute = canExecute;
        }

        public RoutedCommand Command { get; }

        public EventHandler<ExecutedRoutedEventArgs> Executed { get; }

        public EventHandler<CanExecuteRoutedEventArgs>? CanExecute { get; }
    }

    public class ExecutedRoutedEventArgs : RoutedEventArgs
    {
        public ExecutedRoutedEventArgs(RoutedEvent routedEvent, RoutedCommand command, object? parameter) : base(routedEvent)
        {
            Command = command;
            Parameter = parameter;
        }

        public RoutedCommand Command { get; }

        public object? Parameter { get; }
    }

    public class CanExecuteRoutedEventArgs : RoutedEventArgs
    {
        public CanExecuteRoutedEventArgs(RoutedEvent routedEvent, RoutedCommand command, object? parameter) : base(routedEvent)
        {
            Command = command;
            Parameter = parameter;
        }

        public RoutedCommand Command { get; }

        public object? Parameter { get; }

        public bool CanExecute { get; set; }
    }
}
