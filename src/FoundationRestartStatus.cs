/*
 * Reports, through the process exit code and a console message, whether a batch command has a
 * restart pending, is running, or is blocked by another command. Main checks the arguments, then
 * builds an instance that trims and uppercases them and finds the configuration file beside the
 * entry assembly. GetStatus reads a password from that configuration, opens an Oracle connection
 * and has PopulateProcTrack load PF_SYS_PROCTRACK into a map keyed by process id, command and fact
 * table or type. It then walks the map and asks the local machine whether each process id is live
 * to pick the status. Any exception while doing this turns the result into CANNOT_DETERMINE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Oracle.ManagedDataAccess.Client;



namespace QuavoVel
{
    class FoundationRestartStatus
    {
        /// <summary>
        /// Negative values mean the status could not be worked out and the 9000 range holds real
        /// outcomes; Main returns the chosen value as the exit code.
        /// </summary>
        enum ReturnCode
        {
            ARGUMENT_MISSING = -9002,
            CANNOT_DETERMINE = -9001,
            NO_RESTART_PENDING = 9000,         
            RESTART_PENDING = 9001,
            PROCESS_RUNNING = 9002,
            RESTART_PENDING_FOR_OTHER_TYPE = 9003,            
            RESTART_PENDING_FOR_BLOCKING_COMMAND = 9004,
            RESTART_PENDING_FOR_OTHER_FACT_TABLE = 9005,
            BLOCKING_COMMAND_RUNNING = 9006,
        }

        readonly string command = string.Empty;
        readonly string commandArg = string.Empty;
        readonly string configurationPath = string.Empty;
        readonly string dataSource = string.Empty;
        readonly string factTable = string.Empty;
        readonly string login = string.Empty;
        readonly string type = string.Empty;
        /// <summary>
        /// Maps process id to command name (first word of PROCNAME) to a two-entry dictionary with
        /// the keys "factTable" and "type"; PopulateProcTrack must fill it before GetStatus reads
        /// it.
        /// </summary>
        readonly Dictionary<int, Dictionary<string, Dictionary<string, string>>> ProcTrackByProcId = new Dictionary<int, Dictionary<string, Dictionary<string, string>>>();

        static int Main(string[] args)
        {
            int returnCode = (int)ReturnCode.NO_RESTART_PENDING;

            // The arguments are validated first because the constructor indexes args[0] to args[2]
            // without checking the length.
            if (false == ArgsValid(args))
            {
                returnCode = (int)ReturnCode.ARGUMENT_MISSING;
            }
            else
            {
                try
                {
                    FoundationRestartStatus foundationRestartStatus = new FoundationRestartStatus(args);
                    returnCode = foundationRestartStatus.GetStatus();
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine(e.Message);
                    returnCode = (int)ReturnCode.CANNOT_DETERMINE;
                }
            }

            // CANNOT_DETERMINE has no case of its own and falls to default along with any value
            // not listed.
            switch (returnCode)
            {
                case (int)ReturnCode.ARGUMENT_MISSING:
                    System.Console.WriteLine("Usage: [user] [data source] [command name] [FTF] [type]");
                    System.Console.WriteLine();
                    System.Console.WriteLine("[FTF] required only when [command name] is pkbfdatupd or pkbfdatrm.");
                    System.Console.WriteLine("[type] required only when [command name] is pkbfdatrm.");
                    break;
                case (int)ReturnCode.NO_RESTART_PENDING:
                    System.Console.WriteLine("Restart not pending for command");
                    break;
                case (int)ReturnCode.RESTART_PENDING:
                    System.Console.WriteLine("Restart pending for command");
                    break;
                case (int)ReturnCode.PROCESS_RUNNING:
                    System.Console.WriteLine("Command is currently running");
                    break;
                case (int)ReturnCode.RESTART_PENDING_FOR_OTHER_TYPE:
                    System.Console.WriteLine("Restart pending for different type");
                    break;
                case (int)ReturnCode.RESTART_PENDING_FOR_BLOCKING_COMMAND:
                    System.Console.WriteLine("Restart pending for blocking command");
                    break;
                case (int)ReturnCode.RESTART_PENDING_FOR_OTHER_FACT_TABLE:
                    System.Console.WriteLine("Restart pending for different fact table");
                    break;
                case (int)ReturnCode.BLOCKING_COMMAND_RUNNING:
                    System.Console.WriteLine("Blocking command is currently running");
                    break;
                default:
                    System.Console.WriteLine("Cannot determine if restart is pending");
                    break;
            }

            return returnCode;
        }

        /// <summary>
        /// At least three arguments are needed, and the command name is matched case-insensitively;
        /// PKBFSTRSTIME needs exactly 3, PKBFDATUPD exactly 4 and PKBFDATRM exactly 5, while any
        /// other command accepts 3 or more. For example, "pkbfdatrm" given 4 arguments is rejected.
        /// </summary>
        static bool ArgsValid(string[] args)
        {
            bool argsValid = false;

            //Checking for the 3 required args, they may be empty strings but the arg must exist
            if (args.Length >= 3)
            {
                argsValid = true;
                if (args[2].ToUpper() == "PKBFSTRSTIME")
                {
                    if (args.Length != 3)
                    {
                        argsValid = false;
                    }                   
                }

                if (args[2].ToUpper() == "PKBFDATUPD")
                {
                    if (args.Length != 4)
                    {
                        argsValid = false;
                    }                   
                }

                if (args[2].ToUpper() == "PKBFDATRM")
                {
                    if (args.Length != 5)
                    {
                        argsValid = false;
                    }                   
                }
            }

            return argsValid;
        }

        private FoundationRestartStatus(string[] args)
        {
            // Only the command, fact table and type are uppercased; GetStatus compares them by
            // exact string equality with PF_SYS_PROCTRACK text, which is not uppercased, so the
            // stored values must already be uppercase to match.
            login = args[0].Trim();
            dataSource = args[1].Trim();
            command = args[2].Trim().ToUpper();

            if (args.Length > 3)
            {
                factTable = args[3].Trim().ToUpper();
            }

            if (args.Length > 4)
            {
                type = args[4].Trim().ToUpper();
            }

            // The configuration file is located beside the entry assembly, not in the current
            // working directory.
            DirectoryInfo dir = new FileInfo(Assembly.GetEntryAssembly().Location).Directory;
            string directory = dir.ToString();
            configurationPath = Path.Combine(directory, "EPBatchFacility.xml");
        }

        private int GetStatus()
        {
            // Stays NO_RESTART_PENDING when no tracked process matches the command or a blocking
            // command.
            int status = (int)ReturnCode.NO_RESTART_PENDING;
            //Retrieve password for user 
            ElredorEPLibrary.ConfigurationManager cm = ElredorEPLibrary.ConfigurationManager.Instance;

            cm.Initialize(configurationPath);
            // The login is passed as both arguments of the password lookup.
            string password = cm.PasswordForKey(login, login);
            string conString = string.Format("Data Source={0};User ID={1};Password={2}", dataSource, login, password);
            OracleConnection dbConnection = new OracleConnection(conString);

            try
            {
                //Step 1 - Open operational command connection
                dbConnection.Open();
                PopulateProcTrack(dbConnection);

                //Process all tracked processes
                foreach (int procId in ProcTrackByProcId.Keys)
                {
                    //Command with restart time found
                    if (ProcTrackByProcId[procId].ContainsKey(command))
                    {
                        // Process.GetProcessById throws when no process with that id exists, so
                        // reaching the next line means some process on this machine holds the id,
                        // whichever program it is.
                        bool procStillRuning = false;

                        //Check if process is currently running
                        try
                        {
                            Process.GetProcessById(procId);
                            procStillRuning = true;
                        }
                        catch
                        {
                            procStillRuning = false;
                        }
                      
                        //Process fact table and type
                        Dictionary<string, string> factTableTypeFromWrapper = ProcTrackByProcId[procId][command];
                        // The type is compared only when the fact table matches. For example,
                        // PKBFDATUPD passes no type, so type is empty and matches a stored empty
                        // type, giving RESTART_PENDING when the stored fact table equals the
                        // argument.
                        bool sameFactTable = false;
                        bool sameType = false;

                        //The fact table in PF_SYS_PROCTRACK can be empty if there is no operational command that uses the table
                        //or there has been a change in the fact table definition 
                        if (factTableTypeFromWrapper["factTable"] == factTable)
                        {
                            sameFactTable = true;
                            if (factTableTypeFromWrapper["type"] == type)
                            {
                                sameType = true;
                            }
                        }
                        
                        //Process with same operational command and fact table
                        if (sameFactTable)
                        {
                            //Check if process is running
                            if (procStillRuning)
                            {
                                // A matching entry whose process is still alive outranks any
                                // restart state.
                                status = (int)ReturnCode.PROCESS_RUNNING;
                            }
                            else
                            {
                                if (sameType)
                                {
                                    status = (int)ReturnCode.RESTART_PENDING;
                                }
                                else
                                {
                                    status = (int)ReturnCode.RESTART_PENDING_FOR_OTHER_TYPE;
                                }
                            }

                            // A same-fact-table match decides the result and ends the search.
                            break;
                        }
                        else
                        {
                            // A different fact table sets a status only when its process is gone
                            // and does not stop the loop. A later entry can overwrite it, and a
                            // live process with another fact table leaves the status as it was.
                            if (!procStillRuning)
                            {
                                status = (int)ReturnCode.RESTART_PENDING_FOR_OTHER_FACT_TABLE;
                            }
                        }
                    }
                    else if ((ProcTrackByProcId[procId].ContainsKey("PKBFSTRUPD"))
                        || (ProcTrackByProcId[procId].ContainsKey("PKBFDATRM")) && (factTable == ProcTrackByProcId[procId]["PKBFDATRM"]["factTable"])
                        || (ProcTrackByProcId[procId].ContainsKey("PKBFDATUPD")) && (factTable == ProcTrackByProcId[procId]["PKBFDATUPD"]["factTable"])
                        || (ProcTrackByProcId[procId].ContainsKey("PKBFSTRSTIME")))
                    {
                        //There is a blocking command running (data source refresh or purge) or command itself is blocking

                        //Check if process is currently running
                        try
                        {
                            // This branch is reached because && binds tighter than ||: any
                            // PKBFSTRUPD or PKBFSTRSTIME entry, or a PKBFDATRM or PKBFDATUPD entry
                            // whose fact table equals the argument. ContainsKey is checked before
                            // the indexer, so a missing command never throws.
                            Process.GetProcessById(procId);
                            status = (int)ReturnCode.BLOCKING_COMMAND_RUNNING;
                        }
                        catch
                        {
                            status = (int)ReturnCode.RESTART_PENDING_FOR_BLOCKING_COMMAND;
                        }

                        // A blocking entry overwrites whatever status earlier entries set and ends
                        // the search, so the outcome depends on the dictionary's enumeration
                        // order.
                        break;
                    }
                    else
                    {
                        // Entries for unrelated commands have no effect.
                        continue;
                    }
                }

                ((System.Collections.IEnumerator)ProcTrackByProcId.GetEnumerator()).Reset();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
                // Failures while opening or querying are reported by message and reach Main's
                // default case.
                status = (int)ReturnCode.CANNOT_DETERMINE;
            }
            finally
            {
                // Close runs even when Open failed, so the connection is never left open by an
                // exception.
                dbConnection.Close();
            }
            
            return status;
        }

        /// <summary>
        /// Each row carries one piece of information about a process, and rows with the same
        /// process id and command merge into one inner dictionary.
        /// </summary>
        private void PopulateProcTrack(OracleConnection dbConnection)
        {
            using OracleCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandText = "SELECT PROCNAME, PROCID, INFOTEXT, INFOID FROM PF_SYS_PROCTRACK";
            using OracleDataReader reader = dbCommand.ExecuteReader();
            string command = string.Empty;
            string infoText = string.Empty;
            string infoId = string.Empty;
            int procId = -1;

            while (reader.Read())
            {
                if (reader["PROCNAME"] == null || reader["PROCID"] == null)
                {
                    continue;
                }
                else
                {
                    // Only the first space-separated word of PROCNAME is kept as the command;
                    // "PKBFDATUPD xyz" becomes "PKBFDATUPD".
                    string[] temp = reader["PROCNAME"].ToString().Split(' ');
                    command = temp[0];
                    // PROCID is split on ':' and the first part that parses as an integer is used.
                    // "host:1234" gives 1234 and "12:34" gives 12, while an empty value leaves
                    // procId at -1.
                    temp = reader["PROCID"].ToString().Split(':');
                    procId = -1;

                    //Check for any nonnumeric value in PROCID
                    foreach (string item in temp)
                    {
                        int result = 0;

                        if (int.TryParse(item, out result))
                        {
                            procId = result;
                            break;
                        }
                    }

                    // Rows without a numeric part are reported and left out of the map.
                    if (procId == -1)
                    {
                        System.Console.WriteLine("Encountered non numeric ProcId: " + reader["PROCID"].ToString());
                    }
                    else
                    {
                        infoText = reader["INFOTEXT"] == null ? string.Empty : reader["INFOTEXT"].ToString();
                        infoId = reader["INFOID"] == null ? string.Empty : reader["INFOID"].ToString();
                    
                        Dictionary<string, Dictionary<string, string>> commandType;
                        Dictionary<string, string> factTableTypeDictionary;

                        // Gets or creates the per-process and per-command dictionaries so repeated
                        // rows add to the same entry.
                        if (ProcTrackByProcId.ContainsKey(procId))
                        {
                            commandType = ProcTrackByProcId[procId];
                        }
                        else
                        {
                            commandType = new Dictionary<string, Dictionary<string, string>>();
                            ProcTrackByProcId.Add(procId, commandType);
                        }

                        if (commandType.ContainsKey(command))
                        {
                            factTableTypeDictionary = commandType[command];
                        }
                        else
                        {
                            factTableTypeDictionary = new Dictionary<string, string>();
                            commandType.Add(command, factTableTypeDictionary);
                        }

                        string factTableFromProcTrack = string.Empty;
                        string typeFromProcTrack = string.Empty;

                        //Extract the type or the FTF. Not sure the parameter ordering is fixed 
                        if (infoId == "TYPE")
                        {
                            // An INFOID of "TYPE" holds the type and "FACTTABLE 0" holds the fact
                            // table; any other INFOID leaves both empty unless the FTF= form below
                            // applies.
                            typeFromProcTrack = infoText;
                        }
                        else if (infoId == "FACTTABLE 0")
                        {
                            factTableFromProcTrack = infoText;
                        }

                        //In Performance Repository ProcInfo records are formated as "FTF=1_DG". Not sure the parameter ordering is fixed 
                        if (infoText.StartsWith("FTF="))
                        {
                            // "FTF=1_DG" becomes "1_DG"; Replace removes every "FTF=" in the text,
                            // not just the leading one.
                            factTableFromProcTrack = infoText.Replace("FTF=", string.Empty);
                        }

                        // The first row always creates both keys, even with empty values, so
                        // GetStatus can index "factTable" and "type" without a missing-key error.
                        // Later rows overwrite a value only with non-empty text, so an unrelated
                        // info row does not erase one found earlier.
                        if (factTableTypeDictionary.ContainsKey("factTable"))
                        {
                            if (factTableFromProcTrack != string.Empty)
                            {
                                factTableTypeDictionary["factTable"] = factTableFromProcTrack;
                            }
                        }
                        else
                        {
                            factTableTypeDictionary.Add("factTable", factTableFromProcTrack);
                        }

                        if (factTableTypeDictionary.ContainsKey("type"))
                        {
                            if (typeFromProcTrack != string.Empty)
                            {
                                factTableTypeDictionary["type"] = typeFromProcTrack;
                            }
                        }
                        else
                        {
                            factTableTypeDictionary.Add("type", typeFromProcTrack);
                        }
                    }
                }
            }

            // The reader is closed explicitly, and the using declaration disposes it again when
            // the method ends.
            reader.Close();
        }
    }
}
