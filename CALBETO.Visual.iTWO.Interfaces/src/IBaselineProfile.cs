namespace CALBETO.Visual.iTWO.Interfaces
{
    using System;

    /// <summary>
    /// Interface for reading values from the Interity profile file (that is associated with the currently loaded system object)
    /// </summary>
    public interface IBaselineProfile
    {
        /// <summary>
        /// Expands any wrapped variable name found in the given string
        /// </summary>
        /// <param name="rawString">String that contains variables</param>
        /// <returns>Expanded string</returns>
        string ExpandProfileVariables(string rawString);

        /// <summary>
        /// Return a string from the Base section of the current Interity profile file
        /// </summary>
        /// <param name="valueName">Profile key name</param>
        /// <param name="defaultValue">Value to be returned if the key not exists</param>
        /// <returns>String returned</returns>
        string GetString(string valueName, string defaultValue);

        /// <summary>
        /// Return a int32 from the Base section of the current Interity profile file
        /// </summary>
        /// <param name="valueName">Profile key name</param>
        /// <param name="defaultValue">Value to be returned if the key not exists</param>
        /// <returns>int32 value returned</returns>
        int GetInt32(string valueName, int defaultValue);

        /// <summary>
        /// Return a bool from the Base section of the current Interity profile file
        /// </summary>
        /// <param name="valueName">Profile key name</param>
        /// <param name="defaultValue">Value to be returned if the key not exists</param>
        /// <returns>boolean value returned</returns>
        bool GetBool(string valueName, bool defaultValue);
    }
}
