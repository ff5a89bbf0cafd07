/*
 * The command line is checked first, and only a valid one is processed; otherwise the syntax error
 * is shown and no command runs.
 */
namespace Pelmemex.BioMark.BiomarkC19I
{
    class Program
    {
        static void Main(string[] args)
        {
            CommandLineProcessor commandLineProcessor = new CommandLineProcessor();
            string errorString;
            bool ok = commandLineProcessor.InitializeCommandLine(args, out errorString);
            if (ok)
            {
                commandLineProcessor.ProcessCommand(args, out errorString);
            }
            else
            {
                commandLineProcessor.ShowSyntaxError();
            }
        }
    }
}
