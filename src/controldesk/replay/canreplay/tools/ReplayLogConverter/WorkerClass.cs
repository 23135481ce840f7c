using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace ReplayLogFileParserCmd
{
    public static class WorkerClass
    {
        private const string MatioLibrary = "libmatio.so.11";
        private const int MAT_FT_MAT5 = 0x0100;
        private const int MAT_C_DOUBLE = 6;
        private const int MAT_T_DOUBLE = 9;
        private const int ReplayDataRows = 11;

        private static readonly string ProgramName = typeof(WorkerClass).Assembly.GetName().Name;

        public static readonly string HeaderString = ProgramName + " - " + Constants.Info_Description;
        public static readonly string HelpSwitchUsageString = "Run " + ProgramName + " " + Constants.Sw_help + " for usage.";

        public static List<string> Errors { get; } = new List<string>();
        public static bool OverwriteMode { get; set; }
        public static bool QuietMode { get; set; }
        public static double SampleStepSize { get; set; } = Constants.SampleStepDefault;
        public static string BatchInputDir { get; set; } = "";
        public static string BatchOutputDir { get; set; } = "";
        public static string LogFilePath { get; set; } = "";
        public static string DestDir { get; set; } = "";
        public static string MATFileName { get; set; } = "";

        [DllImport(MatioLibrary)]
        private static extern void Mat_GetLibraryVersion(out int major, out int minor, out int release);
        [DllImport(MatioLibrary)]
        private static extern IntPtr Mat_CreateVer(string matname, string hdr_str, int mat_file_ver);
        [DllImport(MatioLibrary)]
        private static extern IntPtr Mat_VarCreate(string name, int class_type, int data_type, int rank, UIntPtr[] dims, double[] data, int opt);
        [DllImport(MatioLibrary)]
        private static extern int Mat_VarWrite(IntPtr mat, IntPtr matvar, int compress);
        [DllImport(MatioLibrary)]
        private static extern void Mat_VarFree(IntPtr matvar);
        [DllImport(MatioLibrary)]
        private static extern int Mat_Close(IntPtr mat);

        public static bool InitialiseScriptWriter()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DSPACE_ROOT")))
            {
                Errors.Add(Constants.E_INI_RootMissing_Text);
                return false;
            }

            try
            {
                int major, minor, release;
                Mat_GetLibraryVersion(out major, out minor, out release);
            }
            catch (Exception)
            {
                Errors.Add(Constants.E_INI_Text);
                return false;
            }
            return true;
        }

        public static void PurgeErrors()
        {
            foreach (string error in Errors)
            {
                if (!QuietMode) Console.WriteLine(Constants.O_Error + error);
            }
            Errors.Clear();
        }

        public static void ClearVariables()
        {
            Errors.Clear();
            OverwriteMode = false;
            QuietMode = false;
            SampleStepSize = Constants.SampleStepDefault;
            BatchInputDir = "";
            BatchOutputDir = "";
            LogFilePath = "";
            DestDir = "";
            MATFileName = "";
        }

        public static void DisplayUsageInfo()
        {
            Console.WriteLine();
            Console.WriteLine(HeaderString);
            Console.WriteLine();
            Console.WriteLine(ProgramName + Constants.Info_Usage);
            Console.WriteLine(ProgramName + Constants.Info_UsageBatch);
            Console.WriteLine();
            foreach (string line in new[] { Constants.Info_Sw_f, Constants.Info_Sw_s, Constants.Info_Sw_d, Constants.Info_Sw_n,
                Constants.Info_Sw_o, Constants.Info_Sw_q, Constants.Info_Sw_bi, Constants.Info_Sw_bo })
            {
                Console.WriteLine(line);
            }
            Console.WriteLine();
        }

        public static bool CheckArgAsFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                Errors.Add(Constants.E_ILP_Text);
                return false;
            }
            if (!File.Exists(filePath))
            {
                Errors.Add(Constants.E_FNF_Text);
                return false;
            }
            if (!IsLogFile(filePath))
            {
                Errors.Add(Constants.E_IFT_Text);
                return false;
            }
            LogFilePath = filePath;
            return true;
        }

        public static bool CheckArgAsStepSize(string stepSize)
        {
            if (string.IsNullOrEmpty(stepSize))
            {
                SampleStepSize = Constants.SampleStepDefault;
                return true;
            }
            double value;
            if (!double.TryParse(stepSize, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value <= 0)
            {
                Errors.Add(Constants.E_ISS_Text);
                return false;
            }
            SampleStepSize = value;
            return true;
        }

        public static bool CheckArgAsDestDir(string destDir)
        {
            if (destDir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                Errors.Add(Constants.E_IDP_Text);
                return false;
            }
            if (destDir == "")
            {
                // a log named without a folder: the current folder
                destDir = Directory.GetCurrentDirectory();
            }
            if (!CheckDirExists(destDir)) return false;
            DestDir = destDir;
            return true;
        }

        public static bool CheckArgAsFileName(string fileName)
        {
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Errors.Add(Constants.E_INN_Text);
                return false;
            }
            MATFileName = fileName;
            return true;
        }

        public static bool CheckArgAsInputDir_Batch(string inDir)
        {
            if (!CheckDirExists(inDir)) return false;
            BatchInputDir = inDir;
            return true;
        }

        public static bool CheckArgAsOutputDir_Batch(string outDir)
        {
            if (!CheckDirExists(outDir)) return false;
            BatchOutputDir = outDir;
            return true;
        }

        private static bool CheckDirExists(string dir)
        {
            if (Directory.Exists(dir)) return true;
            Errors.Add(Constants.E_DPM_Text + dir);
            return false;
        }

        // <dest>/<name><extension>, for the checked destination folder and MAT name
        private static string OutputPath(string extension)
        {
            return Path.Combine(DestDir, MATFileName + extension);
        }

        public static bool GenerateMatAndTxtFiles(bool showProgress, bool showSummary, bool askToOverwrite)
        {
            string matPath = OutputPath(Constants.MatFileExt);
            string txtPath = OutputPath(Constants.TxtFileExt);

            if (File.Exists(matPath) && !OverwriteMode)
            {
                if (!askToOverwrite) return false;
                Console.WriteLine(Constants.MATOverwrite);
                Console.Write(Constants.ProceedQuestion);
                if (string.Compare(Console.ReadLine(), "y", true) != 0)
                {
                    Console.WriteLine(Constants.ProcessingAborted);
                    return false;
                }
            }

            if (showProgress) Console.WriteLine(Constants.CreatingMATFile + LogFilePath);
            Stopwatch stopwatch = Stopwatch.StartNew();

            List<double[]> frames = null;
            try
            {
                frames = ReadFrames();
            }
            catch (Exception)
            {
                Errors.Add(Constants.E_UE_Text);
            }
            if (frames == null || !WriteMatFile(matPath, frames) || !WriteTextFile(txtPath, frames))
            {
                PurgeErrors();
                return false;
            }
            stopwatch.Stop();

            if (showProgress) Console.WriteLine(Constants.MATFileCreated + matPath);
            if (showSummary)
            {
                Console.WriteLine(Constants.O_MATPath + matPath);
                Console.WriteLine(Constants.O_TextPath + txtPath);
                Console.WriteLine(Constants.O_StepSize + SampleStepSize.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine(Constants.O_ProcessingTime + stopwatch.Elapsed.TotalSeconds.ToString(CultureInfo.InvariantCulture));
            }
            return true;
        }

        public static void DoBatchProcessing(string inDir, string outDir, string stepSize)
        {
            int converted = 0;
            int failed = 0;
            int skipped = 0;

            List<string> logs = new List<string>();
            foreach (string file in Directory.GetFiles(inDir))
            {
                if (IsLogFile(file)) logs.Add(file);
            }
            logs.Sort(string.CompareOrdinal);

            for (int i = 0; i < logs.Count; i++)
            {
                string baseName = Path.GetFileNameWithoutExtension(logs[i]);
                int twin = -1;
                for (int j = 0; j < logs.Count; j++)
                {
                    if (j != i && string.Compare(Path.GetFileNameWithoutExtension(logs[j]), baseName) == 0) twin = j;
                }
                if (twin >= 0)
                {
                    // both would write one MAT file: both are skipped, reported once
                    if (twin > i)
                    {
                        Errors.Add(Constants.E_INF_Text + Path.GetFileName(logs[i]) + "\n" + Path.GetFileName(logs[twin]));
                        PurgeErrors();
                    }
                    skipped++;
                    continue;
                }

                if (CheckArgAsFilePath(logs[i]) && CheckArgAsStepSize(stepSize) && CheckArgAsDestDir(outDir) && CheckArgAsFileName(baseName))
                {
                    if (!OverwriteMode && File.Exists(OutputPath(Constants.MatFileExt)))
                    {
                        Console.WriteLine(Constants.O_Info + Constants.MATOverwrite + " " + MATFileName + Constants.MatFileExt);
                        skipped++;
                        continue;
                    }
                    if (GenerateMatAndTxtFiles(true, false, false))
                    {
                        converted++;
                        continue;
                    }
                }
                PurgeErrors();
                failed++;
            }

            Console.WriteLine();
            Console.WriteLine(Constants.E_BFS_Text + converted);
            Console.WriteLine(Constants.E_BFF_Text + failed);
            Console.WriteLine(Constants.E_BFO_Text + skipped);
        }

        private static bool IsLogFile(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            return string.Compare(extension, Constants.CsvFileExt, true) == 0 || string.Compare(extension, Constants.AscFileExt, true) == 0;
        }

        private static List<double[]> ReadFrames()
        {
            bool isAsc = string.Compare(Path.GetExtension(LogFilePath), Constants.AscFileExt, true) == 0;
            List<double[]> frames = new List<double[]>();
            foreach (string line in File.ReadAllLines(LogFilePath))
            {
                double time;
                if (isAsc)
                {
                    // <time> <channel> <ID hex[x]> <Rx|Tx> d <DLC> <bytes hex>; every other line is skipped
                    string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length >= 6 && double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out time)
                        && (string.Compare(fields[3], "Rx", true) == 0 || string.Compare(fields[3], "Tx", true) == 0)
                        && string.Compare(fields[4], "d", true) == 0)
                    {
                        frames.Add(ToFrame(time, fields[2], fields[5], fields, 6));
                    }
                }
                else
                {
                    // Time,ID,DLC,Byte0,...,Byte7; a line whose first field is not a number is skipped
                    string[] fields = line.Split(',');
                    if (double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out time))
                    {
                        frames.Add(ToFrame(time, fields[1], fields[2], fields, 3));
                    }
                }
            }
            return frames;
        }

        private static double[] ToFrame(double time, string id, string dlc, string[] fields, int firstByte)
        {
            double[] frame = new double[ReplayDataRows];
            frame[0] = Math.Round(time / SampleStepSize) * SampleStepSize;
            frame[1] = Convert.ToUInt32(id.Trim().TrimEnd('x', 'X'), 16);
            frame[2] = int.Parse(dlc, CultureInfo.InvariantCulture);
            for (int i = 0; i < frame[2] && i < ReplayDataRows - 3; i++)
            {
                frame[3 + i] = Convert.ToByte(fields[firstByte + i].Trim(), 16);
            }
            return frame;
        }

        private static bool WriteMatFile(string matPath, List<double[]> frames)
        {
            // one double matrix ReplayData, a column a frame, column-major
            double[] data = new double[ReplayDataRows * frames.Count];
            for (int i = 0; i < frames.Count; i++)
            {
                frames[i].CopyTo(data, i * ReplayDataRows);
            }

            IntPtr mat = Mat_CreateVer(matPath, null, MAT_FT_MAT5);
            if (mat == IntPtr.Zero)
            {
                Errors.Add(Constants.E_AP_DestDir + DestDir);
                return false;
            }
            UIntPtr[] dims = { (UIntPtr)ReplayDataRows, (UIntPtr)frames.Count };
            IntPtr matVar = Mat_VarCreate("ReplayData", MAT_C_DOUBLE, MAT_T_DOUBLE, dims.Length, dims, data, 0);
            bool isWritten = matVar != IntPtr.Zero && Mat_VarWrite(mat, matVar, 0) == 0;
            if (matVar != IntPtr.Zero) Mat_VarFree(matVar);
            Mat_Close(mat);
            if (!isWritten) Errors.Add(Constants.E_UE_Text);
            return isWritten;
        }

        private static bool WriteTextFile(string txtPath, List<double[]> frames)
        {
            List<string> lines = new List<string>();
            foreach (double[] frame in frames)
            {
                string line = frame[0].ToString(CultureInfo.InvariantCulture) + " " + ((uint)frame[1]).ToString("X") + " " + frame[2];
                for (int i = 0; i < frame[2] && i < ReplayDataRows - 3; i++)
                {
                    line += " " + ((byte)frame[3 + i]).ToString("X2");
                }
                lines.Add(line);
            }
            try
            {
                File.WriteAllLines(txtPath, lines);
            }
            catch (Exception)
            {
                Errors.Add(Constants.E_PP_WritingToText);
                return false;
            }
            return true;
        }
    }
}
