namespace CALBETO.Visual.iTWO.Interfaces
{
    using System;

    /// <summary>
    /// Interity IPlatformTask interface for Regular task implementations
    /// </summary>
    public interface IPlatformTask
    {
        /// <summary>
        /// Query task type as defined by the plugin registration
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Executes the task (e.g. custom integrity checker)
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
        /// Loads the task profile configuration
        /// </summary>
        /// <param name="profile">Profile object instance</param>
        void LoadConfiguration(IBaselineProfile profile);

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
        /// Gets or sets the IPlatformCommand executor
        /// </summary>
        IPlatformCommand CommandExecutor { get; set; }

        /// <summary>
        /// Get or set the task logging class
        /// </summary>
        IBaselineTaskLogging TaskLogger { get; set; }
    }
}
