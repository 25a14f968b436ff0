namespace CALBETO.Visual.iTWO.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// class for baseline parameter wrap
    /// </summary>
    public class BaselineCmdInfo
    {
        /// <summary>
        /// Get or set the command name
        /// </summary>
        public string Cmd;

        /// <summary>
        /// Get (or set) the object path OR the file name of the object
        /// </summary>
        public string ObjPath;

        /// <summary>
        /// Get (or sets) the input file (on which the command should operate)
        /// </summary>
        public string InputFile;

        /// <summary>
        /// Get (or set) the name of the output file (that is created by the command)
        /// </summary>
        public string OutputFile;

        /// <summary>
        /// Get (or set) custom command data
        /// </summary>
        public string Data;

        /// <summary>
        /// Get (or sets) the maximum duration
        /// </summary>
        public int maxDuration = -1;

        /// <summary>
        /// Get (or sets) flag to indicate if the DIALOGOK attribute should be returned
        /// </summary>
        public bool returnDialogOK;

        /// <summary>
        /// Command execution status
        /// </summary>
        public int Status;
    }

    /// <summary>
    /// Interity system command executor
    /// </summary>
    public interface IBaselineCommand
    {
        /// <summary>
        /// Executes an Interity command with the given parameters
        /// </summary>
        /// <param name="cmd">Interity Platform command (as defined by the Interity documentation)</param>
        /// <param name="objPath">Path OR filename of the object in which all commands work on</param>
        /// <param name="inputFile">The name of the file which will be given to the command executed</param>
        /// <param name="outputFile">The name of the file which the command is expected to create</param>
        /// <param name="data">Custom data that is appended to the XML command data (after it has been written out)</param>
        /// <param name="maxDuration">The maximum duration the command is expected to complete (a given command does not respond to cancellations or messages)</param>
        /// <param name="returnDialogOK">Defines if the DIALOGOK XML attribute should be returned (true if present) on error</param>
        /// <returns>
        /// 0 (zero) on success
        /// othewise error information
        /// </returns>
        int Execute(
            string cmd, string objPath,
            string inputFile = null,
            string outputFile = null,
            string data = null,
            int maxDuration = -1,
            bool returnDialogOK = false);

        /// <summary>
        /// Executes multiple Interity command (in sequential order)
        /// </summary>
        /// <param name="commands">List with commands</param>
        /// <returns>
        /// true if the commands were successfully executued
        /// false (otherwise)
        /// </returns>
        bool MultiExecute(List<BaselineCmdInfo> commands);
    }
}
