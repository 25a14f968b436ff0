namespace CALBETO.Visual.iTWO.Interfaces
{
    using System;

    /// <summary>
    /// Baseline task logging level
    /// </summary>
    public enum EBaselineTaskLoggingLevel
    {
        /// <summary>
        /// Any error
        /// </summary>
        Error = 1,

        /// <summary>
        /// Any warning
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Any informational message
        /// </summary>
        Info = 3,

        /// <summary>
        /// Any debugging information
        /// </summary>
        Debug = 4,
    }

    /// <summary>
    /// IBaselineTask Logging interface
    /// Used by IBaselineTask implementations to log error information
    /// </summary>
    public interface IBaselineTaskLogging
    {
        /// <summary>
        /// Put a message to the logging system
        /// </summary>
        /// <param name="loggingLevel">The loogin level this message belongs to</param>
        /// <param name="message">Message to be logged</param>
        void WriteLine(EBaselineTaskLoggingLevel loggingLevel, string message);
    }

    /// <summary>
    /// IBaselineTask Progress interface that informs the core task about progress information
    /// Use it over the property ProgressInfoHandler of the IBaselineTask interface class
    /// </summary>
    public interface IBaselineTaskProgress
    {
        /// <summary>
        /// Sets the current progress information message
        /// </summary>
        string ProgressMessage { get; set; }

        /// <summary>
        /// Sets the current percentage value
        /// </summary>
        double ProgressPercentage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether supports progress info
        /// </summary>
        bool SupportProgressInfo { get; set; }
    }

    /// <summary>
    /// Baseline task interface for task implementations
    /// </summary>
    public interface IBaselineTask
    {
        /// <summary>
        /// Query task type as defined by the plugin registration
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Executes the task (e.g. database check)
        /// You may implement a custom setup configuration class and put it into this interface
        /// </summary>
        /// <param name="parameter">Task parameter as defined in the registry</param>
        /// <returns>
        /// true if the task has been successfully executed
        /// false (otherwise)
        /// </returns>
        bool Execute(string parameter);

        /// <summary>
        /// Releases any task resources
        /// </summary>
        void CleanUp();

        /// <summary>
        /// Returns the error code of the last executed task
        /// true (zero) was returned by the Execute function
        /// 1 or higher is the error code
        /// </summary>
        /// <returns>
        /// Latest error code or zero (if successful)
        /// </returns>
        int GetErrorCode();

        /// <summary>
        /// Returns the detailed error message of the last executed task
        /// false was returned by the Execute function
        /// </summary>
        /// <returns>Latest error message</returns>
        string GetErrorMessage();

        /// <summary>
        /// Loads and check (if there are any) task configuration
        /// </summary>
        /// <param name="logger">Logger implementation signature</param>
        /// <returns>
        /// true if the configuration load is valid
        /// false if the configuration load is invalid
        /// </returns>
        bool CheckConfiguration(IBaselineTaskLogging logger);

        /// <summary>
        /// Loads the task profile configuration
        /// </summary>
        /// <param name="profile">Profile object instance</param>
        void LoadConfiguration(IBaselineProfile profile);

        /// <summary>
        /// Get or sets the progress information message handdler
        /// </summary>
        IBaselineTaskProgress ProgressInfoHandler { get; set; }

        /// <summary>
        /// Get or sets the task logging class
        /// </summary>
        IBaselineTaskLogging TaskLogger { get; set; }

        /// <summary>
        /// Gets or sets the IBaselineCommand executor
        /// </summary>
        IBaselineCommand CommandExecutor { get; set; }

        /// <summary>
        /// Gets or sets the task creator context
        /// </summary>
        IBaselineTaskCreator TaskCreator { get; set; }
    }
}
