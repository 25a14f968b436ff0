namespace CALBETO.Visual.iTWO.Interfaces
{
    using System.Xml;

    /// <summary>
    /// Interity system command executor
    /// </summary>
    public interface IPlatformCommand
    {
        /// <summary>
        /// Executes a Interity command
        /// </summary>
        /// <param name="cmd">System command name</param>
        /// <param name="param">Xml paremeter structure</param>
        /// <param name="input">Input xml structure</param>
        /// <param name="output">Output xml structure</param>
        /// <returns>
        /// 0 (zero) on success
        /// othewise error information
        /// </returns>
        int Execute(
            string cmd,
            XmlDocument param = null,
            XmlTextReader input = null,
            XmlTextWriter output = null);
    }
}
