/*
 * Command-line example that takes a php.ini path and a host name and runs the PHP configuration
 * calls on that file, passing 64 to SetUploadMaxFileSize. It then prints the file's modules sorted
 * by name, the IIS bindings built for ports 80 and 443, and a reverse-proxy web.config pointed at
 * localhost port 5000.
 */
using Belveza.Management.Windows;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project examples/Belveza.Management.Windows.Example -- <php.ini> <host name>");
    return 2;
}

string phpIniPath = args[0];
string hostName = args[1];

try
{
    PHPConfigurationTools.ApplyBestPracticeModules(phpIniPath);
    PHPConfigurationTools.SetUploadMaxFileSize(phpIniPath, 64);
    Console.WriteLine("PHP modules in " + PHPConfigurationTools.ResolvePhpIniPath(phpIniPath) + ":");
    foreach (KeyValuePair<string, bool> module in PHPConfigurationTools.GetModules(phpIniPath).OrderBy(module => module.Key))
    {
        Console.WriteLine("  " + module.Key + ": " + (module.Value ? "enabled" : "disabled"));
    }

    Console.WriteLine("IIS bindings:");
    foreach (IisSiteBinding binding in IISTools.BuildBindings(hostName, new[] { 80, 443 }))
    {
        Console.WriteLine("  " + binding.Protocol + " " + binding.BindingInformation + (binding.IsSsl ? " (SSL)" : string.Empty));
    }

    Console.WriteLine("Reverse proxy web.config:");
    Console.WriteLine(IISTools.BuildReverseProxyWebConfig("http://localhost:5000"));
    return 0;
}
catch (Exception exception) when (exception is ArgumentException or IOException)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
