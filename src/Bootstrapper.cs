using Autofac;
using Avalonia.Markup.Xaml.Styling;
using Eltador.Maps;
using System;
using Eltador.SiteContext;

namespace Eltador
{
  /// <summary>
  /// Provides autofac-related extensions for bootstrapping application startup.
  /// </summary>
  public static class Bootstrapper
  {
    /// <summary>
    /// Registers the map navigator types and theme resources.
    /// </summary>
    /// <param name="builder">Autofac container builder being configured.</param>
    public static void RegisterMapNavigatorTypes(this ContainerBuilder builder)
    {
      builder.RegisterType<MapTileProvider>().AsSelf().AsImplementedInterfaces().SingleInstance();
      // Runs once the container is built; passing a Lazy means the shared tile provider is only
      // constructed when the default is first used, and it is the same single instance resolved
      // elsewhere.
      builder.RegisterBuildCallback(c => MapTileProvider.SetDefault(c.Resolve<Lazy<MapTileProvider>>()));
      // No lifetime given, so each resolve creates a new provider.
      builder.RegisterType<ModelLocationDataProvider>().As<IModelLocationDataProvider>();
      builder.RegisterInstance(new ResourceInclude((Uri)null)
      {
        Source = new Uri("avares://Eltador.MapNavigator/MapNavigator/MapNavigatorThemes.axaml")
      });
    }
  }
}
