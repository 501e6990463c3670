/*
 * Requires a single settings-file argument, then runs the adapter host until Ctrl+C cancels it.
 */
using Host;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: Host <settings file>");
    return 1;
}

using CancellationTokenSource cancel = new();

Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cancel.Cancel();
};

AdapterHost.Run(args[0], Console.Out, Console.Error, cancel.Token);
return 0;
