/*
 * Entry point of a command-line helper that runs TFVC operations chosen by a subcommand name. Main
 * lowercases the first argument, checks that enough positional arguments follow for that
 * subcommand and returns the command's own exit code. A short argument list prints an error to
 * standard error and returns 1. With no arguments it prints usage and returns 1, and an
 * unrecognised first word is treated as a workspace path for status. An exception escaping a
 * command is written with its stack trace to standard error and yields 1.
 */
using System;
using System.IO;
using System.Linq;
using EldeTia.TfvcHelper.Commands;

namespace EldeTia.TfvcHelper
{
    internal sealed class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // Usage goes to standard error, so standard output receives nothing when the
                // helper is run without arguments.
                if (args.Length == 0)
                {
                    Console.Error.WriteLine("Usage:");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe status <workspace_path>");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe pend <workspace_path> [file1] [file2] ...");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe undo <workspace_path> [file1] [file2] ...");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe incoming <workspace_path>");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe get-latest <workspace_path>");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe conflicts <workspace_path>");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe resolve-conflict <workspace_path> <file_path> <keep-ours|keep-theirs|accept-merge>");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe checkin <workspace_path> <comment> [work_item_ids]");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe create-workspace <server_url> <server_path> <local_path> [workspace_name]");
                    Console.Error.WriteLine("  EldeTia.TfvcHelper.exe create-label <workspace_path> <label_name> <server_path>");
                    Console.Error.WriteLine();
                    Console.Error.WriteLine("Files can also be passed via stdin (one per line).");
                    Console.Error.WriteLine("Pend files support operation prefixes: add:, edit:, delete:");
                    Console.Error.WriteLine("Checkin reads file paths from stdin; if none provided, checks in all pending changes.");
                    return 1;
                }

                // The invariant culture makes matching case-insensitive without depending on the
                // machine's locale, e.g. CHECKIN and Checkin both select checkin.
                var command = args[0].ToLowerInvariant();

                switch (command)
                {
                    case "status":
                        if (args.Length < 2)
                        {
                            Console.Error.WriteLine("Error: status command requires workspace_path");
                            return 1;
                        }
                        return StatusCommand.Execute(args[1]);

                    case "pend":
                        if (args.Length < 2)
                        {
                            Console.Error.WriteLine("Error: pend command requires workspace_path (files via args or stdin)");
                            return 1;
                        }
                        // Everything after the workspace path becomes the file list, which may be
                        // empty, e.g. pend C:\ws add:a.cs b.cs passes ["add:a.cs", "b.cs"].
                        return PendCommand.Execute(args[1], args.Skip(2).ToArray());

                    case "undo":
                        if (args.Length < 2)
                        {
                            Console.Error.WriteLine("Error: undo command requires workspace_path (files via args or stdin)");
                            return 1;
                        }
                        return UndoCommand.Execute(args[1], args.Skip(2).ToArray());

                    case "incoming":
                        if (args.Length < 2)
                        {
                            Console.Error.WriteLine("Error: incoming command requires workspace_path");
                            return 1;
                        }
                        return IncomingCommand.Execute(args[1]);

                    case "get-latest":
                        if (args.Length < 2)
                        {
                            Console.Error.WriteLine("Error: get-latest command requires workspace_path");
                            return 1;
                        }
                        return GetLatestCommand.Execute(args[1]);

                    case "conflicts":
                        if (args.Length < 2)
                        {
                            Console.Error.WriteLine("Error: conflicts command requires workspace_path");
                            return 1;
                        }
                        return ConflictsCommand.Execute(args[1]);

                    case "resolve-conflict":
                        // Needs subcommand, workspace path, file path and resolution; the
                        // resolution word is passed on here without being checked against the
                        // three listed values.
                        if (args.Length < 4)
                        {
                            Console.Error.WriteLine("Error: resolve-conflict requires workspace_path, file_path, and resolution");
                            return 1;
                        }
                        return ResolveConflictCommand.Execute(args[1], args[2], args[3]);

                    case "checkin":
                        // Only the comment is required after the path, since files come from
                        // stdin.
                        if (args.Length < 3)
                        {
                            Console.Error.WriteLine("Error: checkin requires workspace_path and comment. File paths via stdin.");
                            return 1;
                        }
                        // A fourth argument, e.g. "12,40", is passed on unparsed as the work item
                        // list; further arguments are ignored.
                        return CheckInCommand.Execute(args[1], args[2], args.Length > 3 ? args[3] : null);

                    case "create-workspace":
                        if (args.Length < 4)
                        {
                            Console.Error.WriteLine("Error: create-workspace requires server_url, server_path, and local_path");
                            return 1;
                        }
                        // Without a fifth argument null is passed, so the command derives the
                        // workspace name from the local folder.
                        return CreateWorkspaceCommand.Execute(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);

                    case "create-label":
                        if (args.Length < 4)
                        {
                            Console.Error.WriteLine("Error: create-label requires workspace_path, label_name, and server_path");
                            return 1;
                        }
                        return CreateLabelCommand.Execute(args[1], args[2], args[3]);

                    // Any other first word, e.g. C:\ws, runs status on it; a misspelled subcommand
                    // also lands here and is treated as a path.
                    default:
                        // Assume first arg is workspace path (status command)
                        return StatusCommand.Execute(args[0]);
                }
            }
            catch (Exception ex)
            {
                // Only exceptions a command does not catch itself reach here, and they end with
                // exit code 1 like other failures.
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine(ex.StackTrace);
                return 1;
            }
        }
    }
}
