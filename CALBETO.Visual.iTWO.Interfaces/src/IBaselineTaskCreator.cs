namespace CALBETO.Visual.iTWO.Interfaces
{
    using System;

    /// <summary>
    /// Baseline task creator interface that informs and initializes a task implementation with context data
    /// </summary>
    public interface IBaselineTaskCreator
    {
        /// <summary>
        /// Gets or sets the type short name
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Gets or sets the task creator parameter (as defined by the task implementation)
        /// </summary>
        string Parameter { get; set; }

        /// <summary>
        /// Gets or sets the name of this creator instance
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets comments (as found in the scheduler file)
        /// </summary>
        string Comments { get; set; }

        /// <summary>
        /// Gets or sets the task priority
        /// </summary>
        int Priority { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the task is enabled
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the task is a auto-drop task
        /// </summary>
        bool IsAutoDrop { get; set; }

        /// <summary>
        /// The machine name
        /// {0} is replaced by the current host name
        /// </summary>
        string MachineName { get; set; }

        /// <summary>
        /// This method has to be overriden and referenced
        /// for the new-style plugin loading procedure
        /// The method has to return true on success
        /// (and create the task instance)
        /// </summary>
        /// <returns>
        /// true if the underlaying task was successfully created
        /// false (otherwise)
        /// </returns>
        bool CreateTask();

        /// <summary>
        /// Gets the error code from underlaying task
        /// </summary>
        /// <returns>
        /// Error code or 0 (no error code available)
        /// </returns>
        int GetErrorCode();

        /// <summary>
        /// Gets the error message from underlaying task
        /// </summary>
        /// <returns>
        /// Error message or null (no error available)
        /// </returns>
        string GetErrorMessage();
    }
}
