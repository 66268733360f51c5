/*
 * Converts one document to another format by driving an installed Word through NetOffice, logging
 * each step to a text file and reporting progress as integer codes in a separate status file.
 * Convert opens the log and keeps it in a field, so writeStatus, which logs as well, works only
 * after Convert has started. SystemInfo writes environment details before any conversion. The
 * status file is rewritten at each stage, so a caller reading it sees the latest code: 0 once Word
 * is found, 1 after the document opens, 2 on success, and 10, 11, 12 or 14 on the failure paths.
 */
using System;
using System.Linq;
using NetOffice;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Microsoft.Win32;


namespace MxConv
{
    class MxConvert
    {
        StreamWriter oStreamFile;

        public void Convert(string filenameOpen, string filenameWrite, string filenameStatus, string sLogPath)
        {

            // Opening the StreamWriter this way replaces any earlier log, and AutoFlush makes each
            // line reach disk at once, so the log keeps every step written before a hang or crash.
            oStreamFile = new StreamWriter(sLogPath + "\\DocConverterLog.txt");
            oStreamFile.AutoFlush = true;
            SystemInfo(oStreamFile);

            oStreamFile.WriteLine("");

            oStreamFile.WriteLine("Start Converter");

            RegistryKey rkey = Microsoft.Win32.Registry.ClassesRoot;
            oStreamFile.WriteLine("Get Registry Key");
            // Word counts as installed only if the Word.Application ProgID is registered under
            // HKEY_CLASSES_ROOT; otherwise status 12 is written and no Word instance is started.
            if (rkey.OpenSubKey("Word.Application", false) == null)
            {
                oStreamFile.WriteLine("No Registry Key found");
                writeStatus(filenameStatus, 12);
            }
            else
            {
                try
                {
                    oStreamFile.WriteLine("Registry Key found");

                    writeStatus(filenameStatus, 0);
                    object missing = System.Reflection.Missing.Value;
                    object falseValue = false;

                    oStreamFile.WriteLine("Start Create Word Application");
                    NetOffice.WordApi.Application wordApp = new NetOffice.WordApi.Application();
                    oStreamFile.WriteLine("Finish Create Word Application");
                    // Suppresses Word dialogs so an unattended run does not stall waiting for a
                    // user.
                    wordApp.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                    oStreamFile.WriteLine("Set Word Application Flags");

                    oStreamFile.WriteLine("Create Word Document ok");

                    oStreamFile.WriteLine("search file: " + filenameOpen);
                    if (File.Exists(filenameOpen))
                    {

                        oStreamFile.WriteLine("File exists: " + filenameOpen);

                        try
                        {
                            // Reading the ACL of the target directory is only a probe: success or
                            // failure is logged and the conversion goes on in every case.
                            Directory.GetAccessControl(Path.GetDirectoryName(filenameWrite));
                            oStreamFile.WriteLine("User can write to directory!");
                        }
                        catch (UnauthorizedAccessException)
                        {
                            oStreamFile.WriteLine("Error:  Cant write to directory!");
                        }
                        catch (PlatformNotSupportedException)
                        {
                            oStreamFile.WriteLine("Cant check the rights of the directory on this platform!");
                        }


                        try
                        {

                            oStreamFile.WriteLine("Start open Document:  " + filenameOpen);
                            // The arguments after the path turn off the conversion prompt, open
                            // read-only and keep the file out of the recent-files list.
                            Document wordDoc = wordApp.Documents.Open(filenameOpen, falseValue, true, false);

                            writeStatus(filenameStatus, 1);
                            oStreamFile.WriteLine("Start open Document ok");


                            object fileForm;

                            // The test is case-sensitive on the end of the name: "out.docx" gives
                            // the default document format and "out.html" gives HTML, while
                            // "out.htm" or "OUT.DOCX" fall through to Word XML.
                            if (filenameWrite.EndsWith("docx"))
                            {
                                fileForm = WdSaveFormat.wdFormatDocumentDefault;
                            }
                            else if (filenameWrite.EndsWith("html"))
                            {
                                fileForm = WdSaveFormat.wdFormatHTML;
                            }
                            else
                            {
                                fileForm = WdSaveFormat.wdFormatXML;
                            }

                            oStreamFile.WriteLine("Get Inline Shapes");
                            InlineShapes objInlineShapes = wordDoc.InlineShapes;
                            oStreamFile.WriteLine("Get Inline Shapes ok");

                            // The COM collection is 1-based, so i runs from 1 to Count inclusive.
                            for (int i = 1; i <= objInlineShapes.Count; i++)
                            {
                                InlineShape shape = objInlineShapes[i];
                                if (shape.LinkFormat != null)
                                {
                                    // Linked pictures have a LinkFormat; setting this embeds the
                                    // picture in the saved output instead of keeping only a link
                                    // to the external file.
                                    shape.LinkFormat.SavePictureWithDocument = true;
                                }


                            }
                            oStreamFile.WriteLine("Convert InlineShape ok");


                            oStreamFile.WriteLine("Start save Document");
                            oStreamFile.WriteLine("SaveAs:    " + filenameWrite);
                            wordDoc.Activate();
                            // Positional arguments are FileName, FileFormat, LockComments,
                            // Password and AddToRecentFiles; the two missing values leave Word's
                            // defaults.
                            wordDoc.SaveAs(filenameWrite, fileForm, missing, missing, falseValue);
                            oStreamFile.WriteLine("save Document ok");
                            wordDoc.Close();
                            oStreamFile.WriteLine("close Document ok");
                            // Quit without saving, then Dispose, ends the Word instance; each
                            // branch below repeats this pair before finishing.
                            wordApp.Quit(WdSaveOptions.wdDoNotSaveChanges);
                            wordApp.Dispose();
                            oStreamFile.WriteLine("close Word ok");

                            writeStatus(filenameStatus, 2);
                        }
                        catch (Exception ex)
                        {
                            // Any failure while opening, converting or saving lands here with
                            // status 11.
                            writeStatus(filenameStatus, 11);
                            oStreamFile.WriteLine("Error:        " + ex.Message + "    InnerException: " + ex.InnerException);
                            wordApp.Quit(WdSaveOptions.wdDoNotSaveChanges);
                            wordApp.Dispose();
                            oStreamFile.WriteLine("close Word ok");
                        }
                    }
                    else
                    {
                        // The source file is missing, so status 10 is written and the Word
                        // instance that was already started is shut down.
                        writeStatus(filenameStatus, 10);
                        wordApp.Quit(WdSaveOptions.wdDoNotSaveChanges);
                        wordApp.Dispose();
                        oStreamFile.WriteLine("close Word ok");
                    }
                }
                catch
                {
                    // Reached when creating Word or any unguarded step throws, including a failure
                    // inside the inner catch; status 14 then replaces the code written before.
                    writeStatus(filenameStatus, 14);
                    oStreamFile.WriteLine("Error in conversation");
                }
            }
            oStreamFile.WriteLine("Finish Converter");
        }

        /// <summary>
        /// Writes the code as a 4-byte little-endian integer at the start of the file and logs each
        /// step; errors are logged and swallowed, so a failed status write does not stop the
        /// conversion.
        /// </summary>
        void writeStatus(string filename, int status)
        {
            try
            {

                oStreamFile.WriteLine("    Write Status -" + status + "- to file:" + filename);

                // OpenOrCreate does not truncate, so only the first four bytes are replaced:
                // writing 2 over an earlier 1 leaves 02 00 00 00 at the start.
                BinaryWriter statusFile = new BinaryWriter(File.Open(filename, FileMode.OpenOrCreate));
                oStreamFile.WriteLine("    open status-Document ok");

                statusFile.Write(status);
                oStreamFile.WriteLine("    write status ok");

                statusFile.Close();
                oStreamFile.WriteLine("    close status-Document");

            }
            catch (Exception ex)
            {
                oStreamFile.WriteLine("Error:        " + ex.Message + "    InnerException: " + ex.InnerException);

            }
        }

        /// <summary>
        /// Logs the current time, the .NET Framework versions listed in the registry, and the Word
        /// version found through the App Paths entry for winword.exe.
        /// </summary>
        void SystemInfo(StreamWriter oStreamFile)
        {

            //DateTime
            oStreamFile.WriteLine("Date/Time: " + DateTime.Now.ToString("yyyy.MM.dd hh:mm:ss"));

            string installed_versions = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(installed_versions);
            string[] strSubKeyNames = rk.GetSubKeyNames();

            // Index 0 is skipped, so logging starts with the second subkey name; each line adds
            // that subkey's SP value, which prints as empty when absent.
            for (int i = 1; i <= (strSubKeyNames.Length - 1); i++)
            {
                oStreamFile.WriteLine("Microsoft .NET Framework " + strSubKeyNames[i] + "  SP" + rk.OpenSubKey(strSubKeyNames[i]).GetValue("SP"));
            }
            string wordPath = string.Empty;
            string exeName = "winword.exe";
            int nintFileVersion = 0;

                //  Determine the current location of the MSO installation
                RegistryKey rkLM = Microsoft.Win32.Registry.CurrentUser;
                try
                {
                    // The default value of the App Paths key holds the full path to winword.exe;
                    // the per-user entry is tried first.
                    rkLM = rkLM.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName, false);
                    if (rkLM != null)
                        wordPath = rkLM.GetValue(string.Empty).ToString();
                }
                catch { }

                rkLM = Microsoft.Win32.Registry.LocalMachine;
                // The machine-wide entry is read only when the per-user lookup gave no path;
                // exceptions in either lookup are ignored.
                if (string.IsNullOrEmpty(wordPath))
                {
                    try
                    {
                        rkLM = rkLM.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName, false);
                        if (rkLM != null)
                            wordPath =rkLM.GetValue(string.Empty).ToString();

                    }
                    catch { }
                }
                // rkLM refers to whichever key was assigned last, so only that one is closed here.
                if (rkLM != null)
                    rkLM.Close();

                //  If we can locate the executable, load it up and get its attributes
                if (File.Exists(wordPath))
                {
                    try
                    {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(wordPath);

                        // Only the major part of the file version is kept; it stays 0 if the path
                        // does not exist or reading the version fails.
                        nintFileVersion = fileVersionInfo.FileMajorPart;
                    }
                    catch { }

                }

                if (!string.IsNullOrEmpty(wordPath))
                {
                    string version;
                    // Major versions map to year labels; values without a case, such as 0 when the
                    // file was missing or 16, are logged as "different".
                    switch (nintFileVersion.ToString().Trim())
                    {
                        //  Office 95
                        case "7":
                            version = "95";
                            break;
                        //  Office 97
                        case "8":
                            version = "97";
                            break;
                        //  Office 2000
                        case "9":
                            version = "2000";
                            break;
                        //  Office XP
                        case "10":
                            version = "2002";
                            break;
                        //  Office 2003
                        case "11":
                            version = "2003";
                            break;
                        //  Office 2007
                        case "12":
                            version = "2007";
                            break;
                        //  Office 2010
                        case "14":
                            version = "2010";
                            break;
                        //  Office 2013
                        case "15":
                            version = "2013";
                            break;
                        //  Unknown, but may not be a problem
                        default:
                            version = "different";
                            break;
                    }
                    oStreamFile.WriteLine("Word " + version);
                }
                else
                {
                    oStreamFile.WriteLine("No Word installed");
                }

        }


        /// <summary>
        /// Searches the machine-wide Uninstall entries for a DisplayName containing ProgramName,
        /// ignoring case; an empty name returns false without opening the registry.
        /// </summary>
        bool IsInstalled(string ProgramName)
        {

            if (ProgramName != "")
            {
                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                object programNameValue;
                RegistryKey localMachine = Registry.LocalMachine;

                using (RegistryKey rk = localMachine.OpenSubKey(registryKey))
                {
                    foreach (string subkeyName in rk.GetSubKeyNames())
                    {
                        using (RegistryKey sk = localMachine.OpenSubKey(registryKey + "\\" + subkeyName))
                        {
                            programNameValue = sk.GetValue("DisplayName");
                            if (programNameValue != null)
                            {
                                // A substring match, so a short name like "word" is true for any
                                // DisplayName containing it anywhere.
                                if (programNameValue.ToString().ToLower().Contains(ProgramName.ToLower()))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }


    }
}
