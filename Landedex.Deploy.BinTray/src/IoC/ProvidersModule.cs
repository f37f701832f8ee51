using Autofac;

namespace Landedex.Deploy.BinTray.IoC 
{
	/// <summary>
	///     Module registering necessary deployment providers
	/// </summary>
	public class ProvidersModule : Module 
	{
		/// <summary>
		/// Keyed only, so resolve it by key "BinTray" or the base module's "bintray"; an unkeyed
		/// IDeploymentProvider request won't find it.
		/// </summary>
		protected override void Load(ContainerBuilder builder) 
		{
			base.Load(builder);

			// Register BinTray deployment provider
			builder.RegisterType<BinTrayDeploymentProvider>()
				.Keyed<IDeploymentProvider>("BinTray");
		}
	}
}
