/*
 * A composite-application module that, when initialized, maps the XML, XSD and file service
 * interfaces to concrete types in the Unity container it was given, so later resolutions of those
 * interfaces yield these implementations.
 */
using Telbebex.Framework.Core.Interfaces.Services;
using Telbebex.Framework.ExportProviders.Services;
using Microsoft.Practices.Composite.Modularity;
using Unity;
using Telbebex.Framework.Modules.ExportProviders.Services;

namespace Telbebex.Framework.ExportProviders
{
    public class ExportProviderModuleBase : IModule
    {
        private readonly IUnityContainer container;

        public ExportProviderModuleBase(IUnityContainer container)
        {
            this.container = container;
        }
        public void Initialize()
        {
            RegisterViewsAndServices();
        }
        private void RegisterViewsAndServices()
        {
            // No lifetime manager is passed, so each resolve creates a new instance.
            container
                .RegisterType<IXMLProviderService, XMLProviderService>()
                .RegisterType<IXSDProviderService, XSDProviderService>()
                .RegisterType<IFileService, BaseFileService>()
                ;

        }
    }
}
