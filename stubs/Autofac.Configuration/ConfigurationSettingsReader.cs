// Stand-in for Autofac.Configuration (the app.config reader), which is not served here.
// Registers the modules the "autofac" section of app.config lists:
//   <section name="autofac" type="Autofac.Configuration.SectionHandler, Autofac.Configuration" />
//   <autofac>
//     <modules><module type="Module, Assembly" /></modules>
//   </autofac>
// Type names are assembly-qualified.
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
            var section = ConfigurationManager.GetSection(SectionName) as XmlNode;
            if (section == null)
            {
                throw new ConfigurationErrorsException($"The configuration section '{SectionName}' could not be read.");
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
