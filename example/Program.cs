// The example host: does the host's part for the Generic Module. It loads the instance folder given on the command
// line, drives the module's application from host commands typed on standard input, and shows what happens.
using GenericModule;
using ModuleShared;
using steamcmdplugin;

if (args.Length != 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- INSTANCE_FOLDER");
    return 1;
}

Directory.SetCurrentDirectory(args[0]);
var log = Utilities.DefaultLogger;
var serializer = new JsonConfigSerializer();
var features = new FeatureManager();
features.Register(new Steamcmdhelper());

var module = new ModuleMain(log, serializer, new PlatformInfo(), new RunningTasksManager(log), features, null);
module.Init(out var app, out var api);
module.PostInit();

var users = (IHasSimpleUserList)app;
app.StateChanged += (s, e) => Console.WriteLine($"State: {e.NextState}");
users.UserJoins += (s, e) => Console.WriteLine($"User joined: {e.User.Name}");
users.UserLeaves += (s, e) => Console.WriteLine($"User left: {e.User.Name}");
using var ticker = new Timer(_ => ((IUpdateInterval)app).Tick(null, EventArgs.Empty), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
Console.WriteLine($"Loaded {module.settings.App.DisplayName} ({app.State}). Commands: /start /stop /restart /kill /update /sleep /status /set NAME VALUE /import [FILE] /quit");

string line;
while ((line = Console.ReadLine()) != null && line != "/quit")
{
    var words = line.Split(' ', 3);
    try
    {
        switch (line.StartsWith('/') ? words[0] : null)
        {
            case null:
                ((IHasWriteableConsole)app).WriteLine(line);
                break;
            case "/start":
                Console.WriteLine(app.Start());
                break;
            case "/stop":
                app.Stop();
                break;
            case "/restart":
                app.Restart();
                break;
            case "/kill":
                app.Kill();
                break;
            case "/update":
                Console.WriteLine(app.Update());
                break;
            case "/sleep":
                Console.WriteLine(app.SupportsSleep ? app.Sleep() : "This application does not support sleep.");
                break;
            case "/status":
                Console.WriteLine($"State: {app.State}; users: {string.Join(", ", users.Users.Select(u => u.Name))}; metrics: " +
                    string.Join(", ", ((IReportMetrics)app).Metrics.Select(m => $"{m.Key}={m.Value.RawValue}")));
                break;
            case "/set" when words.Length == 3:
                module.Backing[words[1]] = words[2];
                module.SaveChanges(words[1], words[2]);
                break;
            case "/import":
                var changes = (IDictionary<string, string>)api.GetType().GetMethod("ImportConfig").Invoke(api, [words.Length > 1 ? words[1] : null]);
                Console.WriteLine($"Imported: {string.Join(", ", changes.Select(c => $"{c.Key}={c.Value}"))}");
                break;
            default:
                Console.WriteLine($"Unknown command {line}");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"Error: {e.GetBaseException().Message.ReplaceLineEndings(" ")}");
    }
}

// As the host does when it shuts down: save the module's settings stores, then end a running application.
foreach (var store in module.SettingStores)
{
    serializer.Save(store, "");
}
try
{
    if (((AppServerBase)app).ApplicationProcess?.HasExited == false)
    {
        app.Kill();
    }
}
catch (InvalidOperationException)
{
    // The process was never started.
}
return 0;
