/*
 * Entry point: builds a host whose web part is set up by Startup and whose logging goes through
 * NLog, then runs it until shutdown.
 */
using NLog.Web;

Host.CreateDefaultBuilder(args)
    .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<FENREZA.Licensing.Agent.Startup>())
    .UseNLog()
    .Build()
    .Run();

public partial class Program
{
}
