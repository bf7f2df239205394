/*
 * Runs the program either as a console tool that manages its own Windows service or as the service
 * host itself. With any argument, it requires administrator rights and reads only the first
 * argument, matched case-insensitively, as one of five commands; any other value prints the help.
 * Without arguments, it refuses to start while the service is already running. Otherwise it builds
 * an ASP.NET Core host registered as a Windows service, with interactive Razor server components
 * and paired singleton managers and hosted workers. In production it listens only on localhost
 * port 1506.
 */
using BRIRENEX.APP.Services; //Boardingmanager
using BRIRENEX.NetzProxy.Services;

public class Program
{
    private static void Main(string[] args)
    {
        // Installation and running state are read once, before any command, and every command
        // branch below decides on this snapshot.
        var scSerivceInstalled = ServiceInstaller.IsServiceInstalled();
        var scServiceIsRunning = ServiceInstaller.ServiceIsRunning();
        var name = ServiceInstaller.ServiceName();

        // Any argument count above zero takes the command path, and arguments after the first are
        // ignored.
        if(args.Length > 0)
        {
            // Without administrator rights, no command runs; only a notice is printed before the
            // shared return below.
            if(ServiceInstaller.IsRunningAsAdministrator())
            {
                //  "--status", "--install", "--uninstall", "--start", "--stop"
                if (args[0].Equals("--status", StringComparison.OrdinalIgnoreCase))
                {
                    if(scSerivceInstalled)
                    {
                        Console.WriteLine("Dienst " + name + " ist installiert.");
                        // The start state is reported only for an installed service.
                        if (scServiceIsRunning)
                        {
                            Console.WriteLine("Dienst " + name + " ist gestartet.");
                            return;
                        }

                        Console.WriteLine("Dienst " + name + " ist nicht gestartet.");
                        return;
                    }
                    Console.WriteLine("Dienst " + name + " ist nicht installiert.");
                    return;
                }
                
                else if (args[0].Equals("--install", StringComparison.OrdinalIgnoreCase))
                {
                    // An installed service is left alone; otherwise InstallAndStartSelf is called,
                    // which the help text describes as install and start.
                    if (scSerivceInstalled)
                    {
                        Console.WriteLine("Dienst " + name + " ist schon installiert.");
                        return;
                    }

                    Console.WriteLine("Dienst " + name + " ist nicht installiert. Starte die Installation...");
                    ServiceInstaller.InstallAndStartSelf();
                    return;
                    
                }
                else if (args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    if(scSerivceInstalled)
                    {
                        Console.WriteLine("Dienst " + name + " ist installiert. Starte die Deinstallation");
                        ServiceInstaller.UninstallService();
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Dienst " + name + " ist nicht installiert.");
                        return;
                    }
                }
                else if (args[0].Equals("--start", StringComparison.OrdinalIgnoreCase))
                {
                    // This checks only installation, not the running snapshot, before handing the
                    // call to ServiceInstaller.
                    if (scSerivceInstalled)
                    {
                        Console.WriteLine("Dienst " + name + " wird gestartet...");
                        ServiceInstaller.StartService();
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Dienst " + name + " ist nicht installiert.");
                        return;
                    }
                }

                else if (args[0].Equals("--stop", StringComparison.OrdinalIgnoreCase))
                {
                    if (scSerivceInstalled)
                    {
                        Console.WriteLine("Dienst " + name + " wird gestoppt...");
                        ServiceInstaller.StopService();
                        return;
                    }
                    else
                    {
                        Console.WriteLine("Dienst " + name + " ist nicht installiert.");
                        return;
                    }
                }

                //help
                Console.WriteLine("Geben Sie eines der folgenden Argumente an:");
                // Reached only when the first argument matches none of the five commands.
                Console.WriteLine();
                // The -20 alignment pads each option name to 20 characters, so the descriptions
                // line up in one column.
                Console.WriteLine($"{"--status",-20}{"Frage den aktuellen Status ab"}");
                Console.WriteLine($"{"--start",-20}{"Starte Dienst"}");
                Console.WriteLine($"{"--stop",-20}{"Stoppe Dienst"}");
                Console.WriteLine($"{"--install",-20}{"Installiere und starte Dienst"}");
                Console.WriteLine($"{"--uninstall",-20}{"Stoppe und deinstalliere Dienst"}");
                Console.WriteLine();

            }
            else
                Console.WriteLine("Starten Sie die Diensteinstallation als Administrator.");
            // Every argument path ends here, so the web host is never built when arguments are
            // given.
            return;
        }
        else
        {
            // A running service means this would be a second instance, so the program exits before
            // building the host.
            if (ServiceInstaller.ServiceIsRunning())
            {
                Console.WriteLine("Der Dienst läuft noch und kann nicht ein zweites Mal gestartet werden.");
                return;
            }

            // args is empty on this path, so the builder receives no command-line configuration.
            var builder = WebApplication.CreateBuilder(args);

            // Lets the host run under the Windows service control manager; when started from a
            // console it runs as an ordinary process.
            builder.Host.UseWindowsService();

            // Add services to the container.
            builder.Services.AddRazorComponents()
                .AddInteractiveServerComponents();

            // Each manager is a singleton, so its hosted worker and any component that injects it
            // share one instance and its state.
            builder.Services.AddSingleton<BoardingManager>();
            builder.Services.AddHostedService<BoardingWorker>();

            builder.Services.AddSingleton<TcpKtProxyManager>();
            builder.Services.AddHostedService<TcpKtProxyWorker>();

            builder.Services.AddSingleton<TcpKnProxyManager>();
            builder.Services.AddHostedService<TcpKnProxyWorker>();

            builder.Services.AddSingleton<UdpKtProxyManager>();
            builder.Services.AddHostedService<UdpKtProxyWorker>();

            // One shared NetworkIpManager means its IP table and OnChange event are the same for
            // every consumer.
            builder.Services.AddSingleton<NetworkIpManager>();
            builder.Services.AddHostedService<NetworkMonitorWorker>();

            builder.Services.AddSingleton<ProxyCtList>();
            builder.Services.AddHostedService<WorkerControlWorker>();

            builder.Services.AddHostedService<AdapterMonitorWorker>();

            if (builder.Environment.IsProduction())
            {
                // Outside production, the default URL configuration applies.
                builder.WebHost.UseUrls("http://localhost:1506");
            }
            var app = builder.Build();
            

            // Configure the HTTP request pipeline.
            if (!app.Environment.IsDevelopment())
            {
                app.UseExceptionHandler("/Error", createScopeForErrors: true);
                // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                app.UseHsts();
            }

            // Error status codes without a body re-run the pipeline at /not-found, in a new scope.
            app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
            app.UseHttpsRedirection();

            app.UseAntiforgery();

            app.MapStaticAssets();
            // App is the root component, and the interactive server render mode keeps UI state on
            // the server over a live connection.
            app.MapRazorComponents<BRIRENEX.NetzProxy.Components.App>()
                .AddInteractiveServerRenderMode();

            // Blocks until the host shuts down, which for a service means until it is stopped.
            app.Run();
        }
    }
}
