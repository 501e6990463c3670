using Gemstone.Configuration;
using Host;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: Host <settings file>");
    return 1;
}

Settings settings = Settings.Load(args[0]);
SchemaMigrations.MigrateUp(settings["System"]["ConnectionString"]);
return 0;
