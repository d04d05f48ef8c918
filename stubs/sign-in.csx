// Stand-in for the WPF sign-in window, which Mono cannot show: signs in through the pack's own container and the
// client's AuthSessionManager.LoginAsync, which stores the refresh token the next start restores the session from.
// Run by stubs/start-galvoto.sh --sign-in (csharp, from mono-complete); reads GALVOTO_API, GALVOTO_EMAIL, GALVOTO_PASSWORD.
LoadAssembly("Galvoto.Revit.Host.Abstractions.dll");
LoadAssembly("Galvoto.Revit.Host.dll");
LoadAssembly("Galvoto.Client.dll");
LoadAssembly("Galvoto.Revit.dll");
LoadAssembly("Microsoft.Extensions.DependencyInjection.Abstractions.dll");
var appData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Galvoto");
var host = new Galvoto.Revit.Host.GalvotoHostServices(new Galvoto.Revit.Host.SessionStore(), System.Environment.GetEnvironmentVariable("GALVOTO_API"), appData);
var services = Galvoto.Revit.PackBootstrapper.Build(host);
var auth = (Galvoto.Client.Auth.IAuthSessionManager)services.GetService(typeof(Galvoto.Client.Auth.IAuthSessionManager));
auth.LoginAsync(System.Environment.GetEnvironmentVariable("GALVOTO_EMAIL"), System.Environment.GetEnvironmentVariable("GALVOTO_PASSWORD")).GetAwaiter().GetResult();
print("signed in as " + auth.Current.User.Email);
