/*
 * Entry point that passes the arguments and console streams to CliApp.Run.
 */
using CybeVo.Cli;

// The returned int becomes the process exit code.
return CliApp.Run(args, Console.Out, Console.Error);
