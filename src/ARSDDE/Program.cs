/*
 * Reads command-line switches into static fields, optionally starts the viewer process, then
 * connects a DDE client whose service and topic come from a setting and sends it a fixed sequence
 * of commands: logon, open folder, set search fields, search, open document. All state lives in
 * static fields shared by the methods, so Parse_Commandline must run before Call_OnDemand builds
 * any command from them, and Client must be assigned before any step other than "Start".
 * Exceptions from any step end the run with a message box in Main. When the Debug setting is
 * "true", progress is appended to a text file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ARSDDE
{
    class Program
    {
        //Variables for communicating with ARS 
        static string ARS_Application;
        /// <summary>
        /// Set from /S; used both in the viewer start arguments and in the LOGON command.
        /// </summary>
        static string ARS_System;
        static string ARS_User;
        /// <summary>
        /// Set from /P; it is replaced by asterisks wherever it reaches the debug file: the field
        /// dump, the echoed command line and ExecARS.
        /// </summary>
        static string ARS_Password;
        /// <summary>
        /// Set from /f; Set_FieldData compares it exactly, case included, against fixed folder
        /// names to pick which fields to send.
        /// </summary>
        static string ARS_Folder;
        /// <summary>
        /// Set from /d; sent as the document id field, or as the Paginator field for the
        /// ZV-scanning folder.
        /// </summary>
        static string ARS_DocID;
        /// <summary>
        /// Set from /t; it goes through FormatDate, so a missing /t leaves it null and the date
        /// step throws.
        /// </summary>
        static string ARS_Datum;
        static string ARS_Type;
        /// <summary>
        /// Taken from settings, not from the command line.
        /// </summary>
        static string ARS_Language;

        /// <summary>
        /// Set from /g and /a; only the ZV-scanning folder branch of Set_FieldData sends these two.
        /// </summary>
        static string ARS_Doctype;
        static string ARS_AuftragNr;
        static string ARS_Belegart;

        //Variables to communicate with ARS
        static NDde.Client.DdeClient Client;
        /// <summary>
        /// Assigned first thing in Main, before any Debug_Print call can use it; the name carries
        /// the current time so each run gets its own file.
        /// </summary>
        static string DebugFilename;

        /// <summary>
        /// Stays false if any switch failed to read its value; Main then throws before starting or
        /// connecting anything.
        /// </summary>
        static bool cmd_ok = false;
        /// <summary>
        /// Compared against lowercase "true"; any other value, including an empty one, turns off
        /// all debug output.
        /// </summary>
        static string Debug = "false";

        static void Main(string[] args)
        {
            #region Init
            //Debugging
            DebugFilename = @"h:\arsdebug_" + DateTime.Now.ToString("yyyyddMMhhmmsshs") + ".txt";
            // Lowercased so "True" or "TRUE" in the settings also enables debugging.
            Debug = ARSDDE.Properties.Settings.Default.Debug;
            Debug = Debug.ToLower();
            ARS_Language = ARSDDE.Properties.Settings.Default.ARS_Language;

            // Parse Parameters in commandline
            Debug_Print("Before Parse");
            // Must run before the debug dump and before any Call_OnDemand, because both read the
            // fields it fills.
            cmd_ok = Parse_Commandline(args);
            Debug_Print("After Parse");

            if (Debug == "true")
            {
                Debug_Print("ARS-Client:" + ARSDDE.Properties.Settings.Default.OnDemandClinetString);
                Debug_Print(string.Format("ARS_Application: {0}", ARS_Application));
                Debug_Print(string.Format("ARS_System: {0}", ARS_System));
                Debug_Print(string.Format("ARS_User: {0}", ARS_User));
                Debug_Print(string.Format("ARS_Password: {0}", "********"));
                Debug_Print(string.Format("ARS_Folder: {0}", ARS_Folder));
                Debug_Print(string.Format("ARS_DocID: {0}", ARS_DocID));
                Debug_Print(string.Format("ARS_Datum: {0}", ARS_Datum));
                Debug_Print(string.Format("ARS_Typ: {0}", ARS_Type));
                Debug_Print(string.Format("ARS_Auftragnr: {0}", ARS_AuftragNr));
                Debug_Print(string.Format("ARS_Belegart: {0}", ARS_Belegart));
            }

            #endregion


            try
            {
                Debug_Print("Start");
                if (cmd_ok == false)
                {
                    throw new ArgumentException("Ein Parameter der Kommandozeile hat keinen Wert.");
                }
                // Runs before the DdeClient is created, so the viewer process is started and given
                // WaitAfterStart milliseconds before Connect is tried.
                Call_OnDemand("Start");

                // The same setting is passed as both service and topic name of the DDE
                // conversation.
                Client = new NDde.Client.DdeClient(ARSDDE.Properties.Settings.Default.OnDemandClinetString, ARSDDE.Properties.Settings.Default.OnDemandClinetString);

                try
                {
                    // A failed connect only shows a message; control still goes on to the Logon
                    // step, whose requests then fail and are retried.
                    Client.Connect();
                    if (Client.IsConnected == false)
                    {
                        System.Windows.Forms.MessageBox.Show("Client konnte nicht verbunden werden");
                    }
                }
                catch (NDde.DdeException e)
                {
                    System.Windows.Forms.MessageBox.Show(e.Message);
                }


                if (Client == null)
                {
                    System.Windows.Forms.MessageBox.Show("Client konnte nicht alloziert werden");
                }

                // The order matters: field data can only be set in an opened folder, and the
                // search uses those fields before a document is shown.
                Call_OnDemand("Logon");
                Call_OnDemand("Open_Folder");
                Call_OnDemand("Set_FieldData");
                Call_OnDemand("Search_Folder");
                Call_OnDemand("Show_Doc");
                Call_OnDemand("Logoff");

                // In debug mode the process waits for Enter before exiting.
                if (Debug == "true")
                {
                    Console.ReadLine();
                }

            }
            catch (Exception ex)
            {
                // Catches the command-line check, the failed third logon, bad numeric settings and
                // any DDE failure outside Connect.
                System.Windows.Forms.MessageBox.Show("Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Reopens the file in append mode on every call, so the file is created by the first write
        /// and nothing is written unless Debug is "true".
        /// </summary>
        static void Debug_Print(string s)
        {
            if (Debug == "true")
            {
                // FilesystemDebugging
                using (StreamWriter sw = File.AppendText(DebugFilename))
                {
                    sw.WriteLine(s);
                    sw.Close();
                }
            }
        }

        // Parameter für on demand
        static void Call_OnDemand(string arg)
        {
            // Dispatches one step by name; a name with no case does nothing.
            switch (arg)
            {
                case "Start":
                    // The StartClient setting is compared case-insensitively; with anything but
                    // "true" no process is started and the step ends at once.
                    if (ARSDDE.Properties.Settings.Default.StartClient.ToLower() == "true")
                    {  
                        ProcessStartInfo Ars_Process = new ProcessStartInfo();
                        // A path with a folder is made full, so it is not read from WorkingDirectory,
                        // where the viewer runs; a bare file name is looked up on PATH.
                        Ars_Process.FileName = string.IsNullOrEmpty(Path.GetDirectoryName(ARS_Application)) ? ARS_Application : Path.GetFullPath(ARS_Application);
                        // Empty for a bare file name, in which case the process inherits the
                        // current working directory.
                        Ars_Process.WorkingDirectory = Path.GetDirectoryName(ARS_Application);

                        Ars_Process.Arguments = "/1 " + ARS_Language +
                                            " /S " + ARS_System +
                                            " /U " + ARS_User +
                                            " /P " + ARS_Password +
                                            " /I /B /V /T EDOKA COLD-Dokumentanzeige " +
                                            " /Z /Q /Y /O 1 /X";

                        // ARS_Language holds the ARS_Language setting, read in Main's Init region.
                        Ars_Process.Arguments = "/1 " + ARS_Language +
                                            " /S " + ARS_System +
                                            " /I /B /V /T EDOKA COLD-Dokumentanzeige " +
                                            " /Z /Q /Y /O 1 /X";

                        Ars_Process.WindowStyle = ProcessWindowStyle.Maximized;

                        // Stays false unless the UseShellExecute setting is "true" in any letter
                        // case.
                        Ars_Process.UseShellExecute = false; //true bzw false 

                        if (ARSDDE.Properties.Settings.Default.UseShellExecute.ToLower() == "true")
                        {
                            Ars_Process.UseShellExecute = true;
                        }

                        // Returns as soon as the process is launched, without waiting for the
                        // viewer to accept DDE, hence the pause below; a non-numeric
                        // WaitAfterStart throws FormatException into Main.
                        Process.Start(Ars_Process); //Client starten

                        //Thread xx ms aussetzen.
                        System.Threading.Thread.Sleep(Convert.ToInt32(ARSDDE.Properties.Settings.Default.WaitAfterStart));

                        break;
                    }
                    break;
                case "Logon":
                    // Run
                    int LogonTry = 0;
                    // Retries the logon until a request returns without an exception; a throwing
                    // request skips the sleep in ExecARS, so attempts follow each other at once.
                    // Two failures and a success end the loop on the third try; three failures
                    // throw.
                    while (true)
                    {
                        try
                        {
                            ExecARS(string.Format("LOGON /S {0} /U {1} /P {2}", ARS_System, ARS_User, ARS_Password));
                            // Reached only when ExecARS returned normally; after it the step
                            // sleeps DDESleep again, giving two pauses in total after a successful
                            // logon.
                            break;
                        }
                        catch (Exception)
                        {

                            LogonTry++;
                            if (LogonTry >= 3)
                            {
                                throw new ArgumentException("3 Loginversuche sind fehlgeschlagen.Bitte erneut versuchen.", "LoginFehler");
                            } 
                        }
                    }
                    //Thread xx ms aussetzen.
                    System.Threading.Thread.Sleep(Convert.ToInt32(ARSDDE.Properties.Settings.Default.DDESleep));
                    break;
                case "Open_Folder":

                    // The folder name may contain spaces, as it was joined from several arguments
                    // by /f.
                    ExecARS(string.Format("OPEN_FOLDER /F {0} /S /C /R /D", ARS_Folder));
                    break;
                case "Search_Folder":
                    // Searches with the field values sent by Set_FieldData just before.
                    ExecARS("SEARCH_FOLDER");
                    break;
                case "Show_Doc":
                    ExecARS("OPEN_DOC /N 0"); // wichtig das korrekt "/N 0"
                    break;
                case "Set_FieldData":
                    

                    // Every command here passes DoTimeout 0, so no DDESleep pause is made between
                    // or after them; any folder name not listed falls to the default and sends
                    // only the document id.
                    switch (ARS_Folder)
                    {
                        case "WELVITIX Kundenoutput AGI-OMS für EDOKA User":
                            ExecARS(string.Format("SET_FIELD_DATA /F Dokument-Id /1 {0}", ARS_DocID), 0);

                            // The same formatted date is sent as both /1 and /2 values.
                            ExecARS(string.Format("SET_FIELD_DATA /F Erstellung od. Valuta Datum /1 {0} /2 {1} ", FormatDate(ARS_Datum), FormatDate(ARS_Datum)), 0);

                            ExecARS(string.Format("SET_FIELD_DATA /F Erstellung od. Valuta Datum /1 {0} /2 {1} ", FormatDate(ARS_Datum), FormatDate(ARS_Datum)), 0);
                            break;
                        case "WELVITIX Kundenoutput ab 01.08.2008":
                            ExecARS(string.Format("SET_FIELD_DATA /F Dokumenten-Id /1 {0}", ARS_DocID), 0);
                            ExecARS(string.Format("SET_FIELD_DATA /F Erstellung od. Valuta Datum /1 {0} /2 {1} ", FormatDate(ARS_Datum), FormatDate(ARS_Datum)), 0);

                            break;
                        case "WELVITIX ZV-Scanning Belege (erweiterte Suche)":
                            ExecARS(string.Format("SET_FIELD_DATA /F Dokumenttyp /1 {0}", ARS_Doctype), 0);
                            ExecARS(string.Format("SET_FIELD_DATA /F Auftrag-Nr. /1 {0}", ARS_AuftragNr), 0);
                            ExecARS(string.Format("SET_FIELD_DATA /F Paginator /1 {0}", ARS_DocID), 0);
                            // Both values of this field are sent as empty strings.
                            ExecARS(string.Format("SET_FIELD_DATA /F Valuta od. Archiv Datum /1 {0} /2 {1}", "", ""), 0);
                            break;
                        default:
                            ExecARS(string.Format("SET_FIELD_DATA /F Dokument-Id /1 {0}", ARS_DocID), 0);
                            break;
                    }




                    break;
                case "Logoff":
                    break;
            }
        }


        /// <summary>
        /// Logs the command with the password masked, sends it through the ExecuteCommand
        /// extension, then pauses DDESleep milliseconds only when DoTimeout is 1; a failing request
        /// throws before the pause. The password is checked for null or empty first because
        /// string.Replace throws on an empty or null old value.
        /// </summary>
        static void ExecARS(string Params, int DoTimeout = 1)
        {
            Debug_Print(string.IsNullOrEmpty(ARS_Password) ? Params : Params.Replace(ARS_Password, "********"));
            Client.ExecuteCommand(Params);
            if (DoTimeout == 1)
            {
                System.Threading.Thread.Sleep(Convert.ToInt32(ARSDDE.Properties.Settings.Default.DDESleep));
            }
        }

        /// <summary>
        /// Takes the first two characters, the two at index 3 and 4, and the last two, and joins
        /// them with dots in that order. For "12.34.56": tag "56", monat "34", jahr "12", result
        /// "12.34.56"; for "12.34.5678" the result is "12.34.78". Input shorter than five
        /// characters throws ArgumentOutOfRangeException, and null throws NullReferenceException.
        /// </summary>
        static string FormatDate(string datum)
        {
            string jahr, monat, tag;

            tag = datum.Substring(datum.Length - 2);
            monat = datum.Substring(3, 2);
            jahr = datum.Substring(0, 2);

            if (jahr.Length < 2)
            {
                jahr = "0" + jahr;
            }
            if (monat.Length < 2)
            {
                monat = "0" + monat;
            }
            return jahr + "." + monat + "." + tag;
        }


        //Parameter für Auf commandline
        static bool Parse_Commandline(string[] args)
        {
            // A switch at the end with no value, or an empty argument in the value of /c, /e or /f,
            // throws inside the loop; the switch is left unset and the method returns false.
            bool complete = true;
            // Every argument is visited, values included, so a value is also checked against the
            // switch names.
            for (int k = 0; k < args.Length; k++)
            {
                try
                {
                    // The argument after "/P" is written as asterisks instead of its text.
                    Debug_Print(k > 0 && args[k - 1] == "/P" ? "********" : args[k]);
                    switch (args[k])
                    {
                        case "/c":
                            {
                                // For "/c", "a", "b", "/S" the loop collects " a b", which Trim
                                // turns into "a b"; the loop stops at the next argument starting
                                // with "/" or at the end.
                                int i = k + 1;
                                string tmp_ars_application = "";
                                // Collects the following arguments until one starting with "/" or
                                // the end, so paths with spaces can be passed unquoted.
                                while (i < args.Length && args[i].Substring(0, 1) != "/")
                                {
                                    //Trap , for detecting the last Paramter for command line
                                    tmp_ars_application = tmp_ars_application + " " + args[i];
                                    i++;
                                }
                                ARS_Application = tmp_ars_application.Trim();
                            }
                            break;
                        // Fills the same field as /c, so whichever of the two comes last wins.
                        case "/e":
                            {
                                int i = k + 1;
                                string tmp_ars_application = "";
                                while (i < args.Length && args[i].Substring(0, 1) != "/")
                                {
                                    //Trap , for detecting the last Paramter for command line
                                    tmp_ars_application = tmp_ars_application + " " + args[i];
                                    i++;
                                }
                                ARS_Application = tmp_ars_application.Trim();
                            }
                            break;
                        case "/S":
                            // Takes the next argument whatever it is, even one starting with "/";
                            // as the last argument it throws and is caught below.
                            ARS_System = args[k + 1];
                            break;
                        case "/U":
                            ARS_User = args[k + 1];
                            break;
                        case "/P":
                            ARS_Password = args[k + 1];
                            break;
                        case "/f":
                            {
                                int i = k + 1;
                                string tmp_ars_folder = "";
                                // The folder name is collected the same way.
                                while (i < args.Length && args[i].Substring(0, 1) != "/")
                                {
                                    //Trap , for detecting the last Paramter for command line
                                    tmp_ars_folder = tmp_ars_folder + " " + args[i];
                                    i++;
                                }
                                ARS_Folder = tmp_ars_folder.Trim();

                            }
                            break;
                        case "/d":
                            ARS_DocID = args[k + 1];
                            break;
                        case "/t":
                            ARS_Datum = args[k + 1];
                            break;
                        case "/b":
                            ARS_Type = args[k + 1];
                            break;
                        case "/g":
                            ARS_Doctype = args[k + 1];
                            break;
                        case "/a":
                            ARS_AuftragNr = args[k + 1];
                            break;
                        default:
                            break;
                    }

                }
                catch
                { complete = false; }
            }
            // Stays true when switches are simply absent; their fields then remain null.
            return complete;
        }
    }
}
