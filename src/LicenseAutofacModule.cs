/*
 * Registers both licensing classes as container singletons, the status provider only through its
 * interface.
 */
using Autofac;

internal class LicenseAutofacModule : Module
{
	protected override void Load(ContainerBuilder a)
	{
		a.RegisterType<LicenseFileManager>().SingleInstance();
		a.RegisterType<LicenseStatusProvider>().As<ILicenseStatusProvider>().SingleInstance();
	}
}
