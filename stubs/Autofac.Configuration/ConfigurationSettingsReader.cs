// Stand-in for Autofac.Configuration (the app.config reader), which is not served here.
// Registers what the "autofac" section of app.config lists:
//   <section name="autofac" type="Autofac.Configuration.SectionHandler, Autofac.Configuration" />
//   <autofac>
//     <components><component type="Type, Assembly" service="Interface, Assembly" /></components>
//     <modules><module type="Module, Assembly" /></modules>
//   </autofac>
// A component without a service is registered as itself. Type names are assembly-qualified.
using System;
using System.Configuration;
using System.Xml;
using Autofac.Core;

namespace Autofac.Configuration
{
    public class ConfigurationSettingsReader : Module
    {
        private const string SectionName = "autofac";

        protected override void Load(ContainerBuilder builder)
        {
            var section = ConfigurationManager.GetSection(SectionName) as XmlNode
                ?? throw new ConfigurationErrorsException($"The configuration section '{SectionName}' could not be read.");

            foreach (XmlElement component in section.SelectNodes("components/component"))
            {
                var registration = builder.RegisterType(Type.GetType(component.GetAttribute("type"), true));
                var service = component.GetAttribute("service");
                if (service.Length > 0)
                {
                    registration.As(Type.GetType(service, true));
                }
            }

            foreach (XmlElement module in section.SelectNodes("modules/module"))
            {
                builder.RegisterModule((IModule)Activator.CreateInstance(Type.GetType(module.GetAttribute("type"), true)));
            }
        }
    }

    /// <summary>
    /// The handler app.config names for the section; it hands the section's XML to the reader.
    /// </summary>
    public class SectionHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }
    }
}
