/*
 * Runs uvd in-process and returns its exit code with the captured stdout and stderr.
 */
namespace RennoBex.Tests;

/// <summary>uvd を Program.Run で呼び、終了コードと標準出力・標準エラーを返す。</summary>
public static class Cli
{
    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        var (o, e) = (Console.Out, Console.Error);
        var (so, se) = (new StringWriter(), new StringWriter());
        Console.SetOut(so);
        Console.SetError(se);
        // The buffers are read inside try, and finally puts the original writers back whether Run
        // returns or throws.
        try { return (Uvd.Cli.Program.Run(args), so.ToString(), se.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }
}
