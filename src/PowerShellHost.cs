using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// The Custom PowerShell host
    /// </summary>
    internal class PowerShellHost : IDisposable
    {
        #region Variables

        /// <summary>
        /// The PowerShell wrapper
        /// </summary>
        public PowerShell Powershell { get; }

        /// <summary>
        /// The run space
        /// </summary>
        public Runspace RunSpace { get; private set; }

        /// <summary>
        /// The session state
        /// </summary>
        public InitialSessionState SessionState { get; }

        /// <summary>
        /// Whether the object has been disposed
        /// </summary>
        private bool bDisposed;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the flag indicating whether PowerShell is installed or not
        /// </summary>
        public static bool IsPSInstalled
        {
            // Any failure reading the registry is treated as "not installed", so callers never see
            // an exception from this property.
            get
            {
                try
                {
                    // Detect if PowerShell is installed
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell"))
                        return key != null;
                }
                catch (Exception ex)
                {
                    CustomLogger.TraceError(
                        $"Unable to determine if Powershell is installed on the machine, exception: {ex}");
                    return false;
                }
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of PowerShellHost
        /// </summary>
        public PowerShellHost()
        {
            // Create session state
            SessionState = InitialSessionState.CreateDefault();

            // Create powershell runspace
            RunSpace = RunspaceFactory.CreateRunspace(SessionState);

            // Open the run space
            RunSpace.Open();

            // Initialize the multi-threaded model
            Powershell = PowerShell.Create();

            // Configure runspace
            Powershell.Runspace = RunSpace;
        }

        /// <summary>
        /// Creates a new instance of PowerShellHost
        /// </summary>
        /// <returns>A new PowerShellHost or NULL if an error occurs</returns>
        public static PowerShellHost Create()
        {
            // Stays null when construction throws, so callers must check for null before use.
            PowerShellHost oHost = null;
            try
            {
                // The constructor opens a runspace, so failures surface here rather than on first
                // script run.
                oHost = new PowerShellHost();
            }
            catch (Exception e)
            {
                CustomLogger.TraceError(e.ToString());
            }
            return oHost;
        }

        /// <summary>
        /// Load the registered Powershell session modules
        /// </summary>
        /// <param name="psSnapins">The set of registered Powershell modules to be loaded</param>
        public virtual void LoadSnapins(string[] psSnapins)
        {
            // A null array is rejected, but an empty one simply loads nothing.
            if (psSnapins == null)
                throw new ArgumentNullException(nameof(psSnapins));

            foreach (var snapinName in psSnapins)
            {
                // Add the modules to the current session
                string addModule = "Add-PSSnapin -Name '" + CodeGeneration.EscapeSingleQuotedStringContent(snapinName) + "'";
                // A snap-in that fails is logged and skipped; the remaining snap-ins are still
                // attempted and no failure is reported to the caller.
                if (!ExecutePSCommand(addModule))
                    CustomLogger.TraceError("Snapin " + snapinName + " failed to load");
            }
        }

        /// <summary>
        /// Concatenates every record on the error stream with no separator; returns an empty string
        /// when no errors were written.
        /// </summary>
        private string GetLastError()
        {
            var errors = new StringBuilder();
            if (Powershell.Streams.Error.Count > 0)
            {
                foreach (ErrorRecord error in Powershell.Streams.Error)
                {
                    errors.Append(error);
                }
            }
            return errors.ToString();
        }

        /// <summary>
        /// Execute a script in the current PowerShell instance
        /// </summary>
        /// <param name="script">The script to execute</param>
        /// <param name="errorMsg">Any error message that is returned during script execution</param>
        /// <param name="formatString">Whether to return the result of the script execution formatted into a string</param>
        /// <param name="reqCsv">Whether to output the data in csv format</param>
        /// <returns>A collection of results from the script execution</returns>
        public virtual Collection<PSObject> ExecutePSScript(string script, out string errorMsg, bool formatString = false, bool reqCsv = false)
        {
            // Thread safety
            lock (Powershell)
            {
                // Commands and streams are reset first so a previous pipeline or its errors do not
                // leak into this run's results or error message.
                Powershell.Commands.Clear();
                Powershell.Streams.ClearStreams();

                Powershell.Commands.AddScript(script);

                // The CSV conversion is added before Out-String so that, when both flags are set,
                // the CSV lines are what gets formatted into text.
                if (reqCsv)
                {
                    Powershell.AddCommand("ConvertTo-Csv");
                    Powershell.AddParameter("NoTypeInformation");
                }

                if (formatString)
                {
                    Powershell.AddCommand("Out-String");
                }

                // Unlike ExecutePSCommand, exceptions from Invoke are not caught here and
                // propagate to the caller.
                var commandResults = Powershell.Invoke();
                errorMsg = GetLastError();
                return commandResults;
            }
        }

        /// <summary>
        /// Execute a script in the current PowerShell instance
        /// </summary>
        /// <param name="script">The script to execute</param>
        /// <returns>Success flag for the execution</returns>
        public virtual bool ExecutePSCommand(string script)
        {
            // Success means no exception and nothing written to the error stream; output objects
            // are discarded.
            bool returnCode = true;

            try
            {
                // Thread safety
                lock (Powershell)
                {
                    Powershell.Commands.Clear();
                    Powershell.Streams.ClearStreams();

                    Powershell.Commands.AddScript(script);
                    Powershell.Invoke();
                    string errors = GetLastError();
                    if (!string.IsNullOrEmpty(errors))
                    {
                        CustomLogger.TraceError("PowerShell error: " + errors);
                        returnCode = false;
                    }
                }
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"Error executing PowerShell script, file='{script}', exception={ex}");
                returnCode = false;
            }
            return returnCode;
        }

        /// <summary>
        /// Each entry in parameters is added as a switch-style parameter name with no value,
        /// attached to the last command in the pipeline.
        /// </summary>
        public Collection<PSObject> Run(string command, List<string> parameters, out string errorMsg)
        {
            // Thread safety
            lock (Powershell)
            {
                errorMsg = string.Empty;

                // Reset for good measure (counter-part to an updated overload)
                Powershell.Commands.Clear();
                Powershell.Streams.ClearStreams();

                Powershell.AddScript(command);

                // It's fine to provide a null value; no parameters will be added to the command
                if (parameters != null)
                {
                    foreach (string param in parameters)
                        Powershell.AddParameter(param);
                }

                Collection<PSObject> results = Powershell.Invoke();
                errorMsg = GetLastError();
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    CustomLogger.TraceError("PowerShell error: " + errorMsg);
                }
                return results;
            }
        }

        /// <summary>
        /// Run a command that is built in the specified script builder action within this powershell instance and return the
        /// results
        /// </summary>
        /// <param name="scriptBuilderAction">
        /// The script builder to execute in order to set up the PowerShell commands and/or scripts
        /// </param>
        /// <param name="errorMsg">Any errors that occurred during script execution</param>
        /// <returns>A collection of PSObjects with the script execution results</returns>
        public Collection<PSObject> Run(Action<PowerShell> scriptBuilderAction, out string errorMsg)
        {
            // Thread safety
            lock (Powershell)
            {
                errorMsg = string.Empty;

                // Reset for good measure (counter-part to an updated overload)
                Powershell.Commands.Clear();
                Powershell.Streams.ClearStreams();

                scriptBuilderAction.Invoke(Powershell);

                Collection<PSObject> results = Powershell.Invoke();
                errorMsg = GetLastError();
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    CustomLogger.TraceError("PowerShell error: " + errorMsg);
                }
                return results;
            }
        }

        /// <summary>
        /// Run a command that is built in the specified script builder action within this powershell instance and return the
        /// results
        /// </summary>
        /// <param name="command">The command to execute</param>
        /// <param name="parameters">The parameters for the command. Can be null.</param>
        /// <param name="errorMsg">Any errors that occurred during script execution</param>
        /// <returns>A string containing the script execution result</returns>
        public string RunScalar(string command, string[] parameters, out string errorMsg)
        {
            string output = string.Empty;

            // Automatically convert to string if requested
            bool outString = parameters == null || !parameters.Contains("Out-String", StringComparer.OrdinalIgnoreCase);

            // Out-String follows the script and its parameters as a pipeline stage of its own.
            Collection<PSObject> outputResults = Run(ps =>
            {
                ps.AddScript(command);
                foreach (string param in parameters ?? new string[0])
                    ps.AddParameter(param);
                if (outString)
                    ps.AddCommand("Out-String");
            }, out errorMsg);

            if (outputResults != null)
            {
                StringBuilder bldr = new StringBuilder();
                foreach (PSObject result in outputResults)
                {
                    if (result != null)
                        bldr.AppendLine(result.ToString());
                }

                // Each object is written on its own line, then leading and trailing whitespace,
                // including the final newline, is trimmed.
                output = bldr.ToString().Trim();
            }

            return output;
        }

        /// <summary>
        /// Run a command that is built in the specified script builder action within this powershell instance and return the
        /// results
        /// </summary>
        /// <param name="scriptBuilderAction">
        /// The script builder to execute in order to set up the PowerShell commands and/or scripts
        /// </param>
        /// <param name="errorMsg">Any errors that occurred during script execution</param>
        /// <returns>A string with the script execution results</returns>
        public string RunScalar(Action<PowerShell> scriptBuilderAction, out string errorMsg)
        {
            // Stays empty when there are no results; null results in the collection are skipped.
            string output = string.Empty;

            Collection<PSObject> outputResults = Run(scriptBuilderAction, out errorMsg);

            if (outputResults != null)
            {
                StringBuilder bldr = new StringBuilder();
                foreach (PSObject result in outputResults)
                {
                    if (result != null)
                        bldr.AppendLine(result.ToString());
                }

                output = bldr.ToString().Trim();
            }

            return output;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The runspace and the PowerShell instance are released on both dispose and finalize
        /// paths, and the flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (!bDisposed)
            {
                if (RunSpace != null)
                {
                    RunSpace.Dispose();
                }

                if (Powershell != null)
                {
                    Powershell.Dispose();
                }

                bDisposed = true;
            }
        }

        #endregion
    }
}
