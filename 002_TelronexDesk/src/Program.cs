/*
 * Starts the string tables, then runs the app with the command-line arguments and returns its exit
 * code.
 */
using System;
using System.IO;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Desk;

internal class Program
{
    private static int Main(string[] args) => Run(args);

    private static int Run(string[] args)
    {
        // The language is read through a delegate, so later changes to TelronexApp.Lang reach
        // every lookup.
        Strings.Start(
            Path.Combine(Services.DataDir, TelronexApi.IsLocalTest ? "i18n-local" : "i18n"),
            "linux",
            "1.2.99",
            () => TelronexApp.Lang,
            Console.Error.WriteLine);
        Strings.Missing = key => Console.Error.WriteLine($"missing text {key}");
        return TelronexApp.Run(args);
    }
}
