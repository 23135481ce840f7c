/*
 * Converts CSV/ASC log files into MAT and text files, either for one file or for every file in a
 * directory. Main first initialises the WorkerClass script writer. It then scans the arguments for
 * the first mode switch, and finally parses the switches with a cursor loop written separately for
 * each mode. Paths and the step size are kept in local strings, while /O and /Q set flags directly
 * on the static WorkerClass. Each failure exit adds or relies on entries in WorkerClass.Errors and
 * then calls PurgeErrors. Processing is started only after the WorkerClass Check calls pass.
 */
using System;
using System.IO;
using System.Linq;

namespace ReplayLogFileParserCmd
{
    /// <summary>
    /// Main lowercases each argument with ToLowerInvariant and uses these switch strings as case
    /// labels, so they must stay lowercase or they will never match.
    /// </summary>
    public static class Constants
    {
        public const string Sw_f = "/f";
        public const string Sw_s = "/s";
        public const string Sw_d = "/d";
        public const string Sw_n = "/n";
        public const string Sw_o = "/o";
        public const string Sw_q = "/q";
        public const string Sw_help = "/?";
        public const string Sw_bi = "/bi";
        public const string Sw_bo = "/bo";

        /// <summary>
        /// Labels for console output lines, each ending in a space so a value can be appended
        /// directly.
        /// </summary>
        public const string O_MATPath = "MAT File Path: ";
        public const string O_TextPath = "Text File Path: ";
        public const string O_StepSize = "Step Size Used: ";
        public const string O_ProcessingTime = "Processing Time (s): ";
        public const string O_Error = "Error: ";
        public const string O_Info = "Info: ";

        /// <summary>
        /// Usage text shows the switches in upper case, but matching is case-insensitive, so /F and
        /// /f behave the same.
        /// </summary>
        public const string Info_Usage = " /F <FilePath> [/S <StepSize>] [/D <DestDir>] [/N <NewName>] [/Q] [/O]\n\nOR\n";
        public const string Info_UsageBatch = " /BI <InDir> [/BO <OutDir>] [/S <StepSize>] [/O]";
        public const string Info_Description = "Converts ControlDesk compatible CSV/ASC log files to MAT (and text) files for use in ControlDesk for CAN replay.";
        public const string Info_Sw_f = "  /F <FilePath>\tSpecifies path to a csv or asc log file to be parsed.";
        public const string Info_Sw_s = "  /S <StepSize>\tSpecifies step size in seconds to use for parsing.\n\t\tDefault=0.001.";
        public const string Info_Sw_d = "  /D <DestDir>\tSpecifies destination directory for generated files.\n\t\tDefault=same folder as the input log file.";
        public const string Info_Sw_n = "  /N <NewName>\tDefines a name for the generated files.\n\t\tDefault=same as the original input log file.";
        public const string Info_Sw_o = "  /O\t\tOverwrites any MAT file with a conflicting\n\t\tname in destination directory. Default=off.";
        public const string Info_Sw_q = "  /Q\t\tSupresses all console output. Default=off.\n\t\tNOTE: Also supresses any errors that might occur.";
        public const string Info_Sw_bi = "  /BI <InDir>\tSpecifies path to directory containing log files\n\t\tfor batch processing.";
        public const string Info_Sw_bo = "  /BO <OutDir>\tIndicates directory path for output files from\n\t\tbatch processing. Default=same as input path.";

        public const string E_FNF_Text = "The specified file does not exist. Please select another file.";
        public const string E_IFT_Text = "Invalid file type selected. Please select either a CSV or an ASC file.";
        public const string E_UE_Text = "An unexpected error occurred. Please restart the application and try again.\n\n" +
            "If the problem persists, please contact ControlDesk Support.";
        public const string I_FAE_Text = "A MAT file with the same name as the selected Log file already exists. Do you want the MAT file to be overwritten ?";
        public const string E_ILP_Text = "Invalid or empty path entered as the log file path. Please enter the path to a valid, existent and accessible CSV/ASC log file.";
        public const string E_ISS_Text = "Invalid number specified for step size. Please specify a value in seconds. For example 0.001.";
        public const string E_IDP_Text = "Specified directory path specified contains one or more invalid characters.";
        public const string E_INN_Text = "Specified name for the resulting MAT file contains one or more invalid characters.";
        public const string E_INI_RootMissing_Text = "Couldn't retrieve value of environment variable \"DSPACE_ROOT\". Application will now exit...";
        public const string E_INI_Text = "A fatal error occurred during initialisation. Shutting down now...";
        public const string E_PP_WritingToText = "An error occurred trying to write text file associated with the generated MAT file.";
        public const string E_IA_Text = "Invalid arguments entered.";
        public const string E_INF_Text = "Two files with identical names found in input directory:\n";
        public const string E_BFS_Text = "No. of files converted successfully: ";
        public const string E_BFF_Text = "No. of files failed during conversion: ";
        public const string E_BFO_Text = "No. of files skipped during conversion: ";
        public const string E_DPM_Text = "Path non-existant: ";
        public const string E_AP_DestDir = "Insufficient permission for path: ";

        public const string MATFileCreated = "Successfully created MAT file: ";
        public const string ParsingInProgress = "Parsing is currently in progress. Please wait until it has finished.";
        public const string CreatingMATFile = "Creating MAT file for: ";
        public const string SpaceShortage = "The destination drive for the MAT file doesn't have sufficient space.";
        public const string MATOverwrite = "A MAT file with planned/specified name exists at destination.";
        public const string ProceedQuestion = "Do you want to proceed (y/n): ";
        public const string ProcessingAborted = "Processing aborted by user.";
        public const string UnableToDelete = "Unable to delete intermediate file : ";

        /// <summary>
        /// Extensions include the leading dot, the same form Path.GetExtension returns.
        /// </summary>
        public const string CsvFileExt = ".csv";
        public const string AscFileExt = ".asc";
        public const string MatFileExt = ".mat";
        public const string TxtFileExt = ".txt";

        /// <summary>
        /// Step size in seconds, matching the default quoted in Info_Sw_s.
        /// </summary>
        public const double SampleStepDefault = 0.001;
    }

    /// <summary>
    /// Invalid is zero, so it is the value Main starts with and keeps if no mode switch is found.
    /// </summary>
    public enum ProcessingType
    {
        Invalid = 0,
        Single,
        Batch,
        Help,
        Info
    }

    class ReplayLogFileParserCmd
    {
        static void Main(string[] args)
        {
            // Nothing else runs until initialisation succeeds; on failure, only the queued errors
            // are reported.
            if (!WorkerClass.InitialiseScriptWriter())
            {
                WorkerClass.PurgeErrors();
                return;
            }

            // Calling with no arguments prints the header and the help-switch hint and exits,
            // which is not treated as an error.
            if (args.Length == 0)
            {
                Console.WriteLine();
                Console.WriteLine(WorkerClass.HeaderString);
                Console.WriteLine();
                Console.WriteLine(WorkerClass.HelpSwitchUsageString);
                Console.WriteLine();
                return;
            }

            // WorkerClass is static, so its state is reset here before parsing sets OverwriteMode
            // or QuietMode on it.
            WorkerClass.ClearVariables();

            bool isArgsFine = false;
            int argCount = 0;
            string filePath = "";
            string stepSizeArg = "";
            string destDir = "";
            string newMATFileName = "";

            string argValue = "";
            string batchInDir = "";
            string batchOutDir = "";
            ProcessingType processType = ProcessingType.Invalid;

            // check what processing we want to do
            foreach (string Arg in args)
            {
                // The first mode switch found wins. For example, "/f a.csv /bi dir" selects
                // Single, and the single-file loop then rejects /bi as an invalid argument.
                if (string.Compare(Arg, Constants.Sw_bi, true) == 0)
                {
                    // batch processing
                    processType = ProcessingType.Batch;
                    break;
                }
                else if (string.Compare(Arg, Constants.Sw_f, true) == 0)
                {
                    // processing single file
                    processType = ProcessingType.Single;
                    break;
                }
                else if (string.Compare(Arg, Constants.Sw_help, true) == 0)
                {
                    // Help has no branch of its own. It falls into the single-file branch, where
                    // reaching /? in the parse loop prints usage.
                    processType = ProcessingType.Help;
                    break;
                }
            }
            // None of /bi, /f or /? appeared anywhere, so no mode can be chosen.
            if (processType == ProcessingType.Invalid)
            {
                WorkerClass.Errors.Add(Constants.E_IA_Text);
                WorkerClass.PurgeErrors();
                return;
            }

            if (processType == ProcessingType.Batch)
            {
                // handling batch processing mode
                try
                {
                    // Each switch that takes a value consumes two entries: the pre-increment reads
                    // the value, and the next increment steps past it. Flags consume one. For
                    // example, "/bi C:\in /s 0.01 /o" moves argCount 0→2→4→5 and stops.
                    while (argCount < args.Length)
                    {
                        argValue = args[argCount];
                        switch (argValue.ToLowerInvariant())
                        {
                            case Constants.Sw_bi:
                                // If /bi is the last argument, args[++argCount] throws
                                // IndexOutOfRangeException, which the catch below reports as
                                // invalid arguments. A following switch is taken as the value, so
                                // "/bi /o" sets the directory to "/o".
                                batchInDir = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_bo:
                                batchOutDir = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_s:
                                stepSizeArg = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_o:
                                WorkerClass.OverwriteMode = true;
                                ++argCount;
                                break;
                            // In batch mode, /f, /d, /n, /q and /? are not accepted and end up
                            // here.
                            default:
                                WorkerClass.Errors.Add(Constants.E_IA_Text);
                                WorkerClass.PurgeErrors();
                                return;
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    WorkerClass.Errors.Add(Constants.E_IA_Text);
                    WorkerClass.PurgeErrors();
                    return;
                }

                // Because && short-circuits, the step size is checked only after the input
                // directory passes.
                if (WorkerClass.CheckArgAsInputDir_Batch(batchInDir) && WorkerClass.CheckArgAsStepSize(stepSizeArg))
                {
                    // Without /bo, the input directory is validated as the output directory as
                    // well.
                    if (string.IsNullOrEmpty(batchOutDir))
                    {
                        // implicit output directory = input directory
                        if (WorkerClass.CheckArgAsOutputDir_Batch(batchInDir)) isArgsFine = true;
                    }
                    else
                    {
                        // explicit output directory specified
                        if (WorkerClass.CheckArgAsOutputDir_Batch(batchOutDir)) isArgsFine = true;
                    }
                }

                // Past this point, DoBatchProcessing receives the WorkerClass properties rather
                // than the local strings. The step size is formatted with the invariant culture,
                // so it is written as 0.001 rather than 0,001 on any locale.
                if (!isArgsFine)
                {
                    WorkerClass.PurgeErrors();
                    return;
                }

                // do batch processing
                WorkerClass.DoBatchProcessing(WorkerClass.BatchInputDir, WorkerClass.BatchOutputDir, 
                    WorkerClass.SampleStepSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                // handling single file processing
                try
                {
                    // Same cursor scheme as the batch loop, but with /d, /n, /q and /? added and
                    // the batch switches excluded.
                    while (argCount < args.Length)
                    {
                        argValue = args[argCount];
                        switch (argValue.ToLowerInvariant())
                        {
                            case Constants.Sw_f:
                                // A missing value after /f throws IndexOutOfRangeException, which
                                // is caught below. A repeated /f keeps the last value given.
                                filePath = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_s:
                                stepSizeArg = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_d:
                                destDir = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_n:
                                newMATFileName = args[++argCount];
                                ++argCount;
                                break;
                            case Constants.Sw_o:
                                WorkerClass.OverwriteMode = true;
                                ++argCount;
                                break;
                            case Constants.Sw_q:
                                // QuietMode is set as soon as /Q is parsed, so it affects
                                // everything that runs after this point.
                                WorkerClass.QuietMode = true;
                                ++argCount;
                                break;
                            // This returns after printing usage without validating anything parsed
                            // so far. For example, "/f a.csv /?" only shows usage.
                            case Constants.Sw_help:
                                WorkerClass.DisplayUsageInfo();
                                return;
                            default:
                                WorkerClass.Errors.Add(Constants.E_IA_Text);
                                WorkerClass.PurgeErrors();
                                return;
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    WorkerClass.Errors.Add(Constants.E_IA_Text);
                    WorkerClass.PurgeErrors();
                    return;
                }

                // The file path is checked before the step size, and the defaults below are filled
                // in only when both checks pass.
                if (WorkerClass.CheckArgAsFilePath(filePath) && WorkerClass.CheckArgAsStepSize(stepSizeArg))
                {
                    // implicit destination directory
                    if (string.IsNullOrEmpty(destDir))
                    {
                        // For a bare relative name such as "log.csv", GetDirectoryName returns an
                        // empty string, which is then passed to CheckArgAsDestDir.
                        destDir = Path.GetDirectoryName(filePath);
                    }

                    // implicit destination file name
                    if (string.IsNullOrEmpty(newMATFileName))
                    {
                        // For example, "C:\logs\run1.csv" gives "run1", so the outputs share the
                        // log file's base name.
                        newMATFileName = Path.GetFileNameWithoutExtension(filePath);
                    }

                    // These checks run after the defaults are filled, so derived values are
                    // validated just like explicit /D and /N values.
                    if (WorkerClass.CheckArgAsDestDir(destDir) && WorkerClass.CheckArgAsFileName(newMATFileName))
                    {
                        isArgsFine = true;
                    }
                }

                if (!isArgsFine)
                {
                    WorkerClass.PurgeErrors();
                    return;
                }

                // All three arguments are the inverse of QuietMode, so /Q turns every one of them
                // off. None of the local path strings are passed here.
                WorkerClass.GenerateMatAndTxtFiles(!WorkerClass.QuietMode, !WorkerClass.QuietMode, !WorkerClass.QuietMode);
            }
        }
    }
}
