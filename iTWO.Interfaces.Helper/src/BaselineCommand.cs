
/*
 * Builds an XML command for each request and sends it through a BaselineServices client, returning
 * the integer status that its ExecCmd gives back. Execute turns the arguments into a document with
 * CreateCommand. ExecuteCommand then adds status and start file paths and hands the document to
 * the client. MultiExecute runs a list of commands in order and stops at the first nonzero status.
 * The two hide flags are fixed at construction and written into every command. Dispose closes the
 * channel and drops the client, and the finalizer calls Dispose again.
 */
namespace iTWO.Interfaces.Helper
{
    using CALBETO.Visual.iTWO.Interfaces;
    using CALBETO.iTWO.ServiceClient;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;

    public class BaselineCommand : IBaselineCommand, IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; OpenChannel and CloseChannel check for null before using it.
        /// </summary>
        private BaselineServices _baselineRemoteControl;
        /// <summary>
        /// Both flags are written as "1" or "0" attributes on every ExternalCmd element.
        /// </summary>
        private bool _hideMessageBoxes;
        private bool _hideDialogBoxes;

        public BaselineCommand(string productVersion, bool hideMessageBoxes, bool hideDialogBoxes)
        {
            _baselineRemoteControl = new BaselineServices(productVersion);
            _hideMessageBoxes = hideMessageBoxes;
            _hideDialogBoxes = hideDialogBoxes;
        }

        /// <summary>
        /// Dispose nulls the client, so running it again here after an explicit Dispose does
        /// nothing further.
        /// </summary>
        ~BaselineCommand()
        {
            this.Dispose();
        }
        public bool OpenChannel()
        {
            // Gives false instead of throwing once the object has been disposed.
            return _baselineRemoteControl != null ? _baselineRemoteControl.OpenChannel() : false;
        }
        public void CloseChannel()
        {
            if (_baselineRemoteControl != null)
            {
                _baselineRemoteControl.CloseChannel();
            }
        }

        public int Execute(string cmd, string objPath, string inputFile = null, string outputFile = null, string data = null, int maxDuration = -1, bool returnDialogOK = false)
        {
            var cmdXml = this.CreateCommand(cmd, objPath, inputFile, outputFile, data, returnDialogOK);
            return ExecuteCommand(cmdXml);
        }

        /// <summary>
        /// Each command gets its status written back. If the second of three returns 3, the method
        /// returns false at that point and the third keeps whatever Status it had before. An empty
        /// list returns true.
        /// </summary>
        public bool MultiExecute(List<BaselineCmdInfo> commands)
        {
            foreach (var command in commands)
            {
                command.Status = this.Execute(command.Cmd, command.ObjPath, command.InputFile, command.OutputFile, command.Data, command.maxDuration, command.returnDialogOK);
                if (command.Status != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Produces a root ArribaExternalCmds element holding one ExternalCmd. That element always
        /// has Cmd and Path children, and InputFile, OutputFile and Data only when their strings
        /// are non-empty.
        /// </summary>
        private XmlDocument CreateCommand(string command, string objectPath, string inputFile, string outputFile, string data, bool returnDialogOK)
        {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(decl);

            XmlElement commandsElement = doc.CreateElement("ArribaExternalCmds");
            // The process's main window handle is added as ParentWnd, in IntPtr's decimal string
            // form, only when the process has a main window.
            IntPtr mainWndHandle = Process.GetCurrentProcess().MainWindowHandle;
            if (mainWndHandle != IntPtr.Zero)
            {
                commandsElement.SetAttribute("ParentWnd", mainWndHandle.ToString());
            }
            doc.AppendChild(commandsElement);

            XmlElement extCmdElement = doc.CreateElement("ExternalCmd");
            extCmdElement.SetAttribute("HideMessageBoxes", _hideMessageBoxes ? "1" : "0");
            extCmdElement.SetAttribute("HideDialogBoxes", _hideDialogBoxes ? "1" : "0");
            extCmdElement.SetAttribute("ReturnOK", returnDialogOK ? "1" : "0");

            commandsElement.AppendChild(extCmdElement);

            //Command
            XmlElement cmdElement = doc.CreateElement("Cmd");
            cmdElement.InnerText = command;
            extCmdElement.AppendChild(cmdElement);

            //Path
            cmdElement = doc.CreateElement("Path");
            cmdElement.InnerText = objectPath;
            // Open is always "0"; no argument changes it.
            cmdElement.SetAttribute("Open", "0");
            extCmdElement.AppendChild(cmdElement);

            //InputFile
            if (!string.IsNullOrEmpty(inputFile))
            {
                cmdElement = doc.CreateElement("InputFile");
                cmdElement.InnerText = inputFile;
                extCmdElement.AppendChild(cmdElement);
            }

            //OutputFile
            if (!string.IsNullOrEmpty(outputFile))
            {
                cmdElement = doc.CreateElement("OutputFile");
                cmdElement.InnerText = outputFile;
                extCmdElement.AppendChild(cmdElement);
            }

            //Data
            if (!string.IsNullOrEmpty(data))
            {
                cmdElement = doc.CreateElement("Data");
                cmdElement.InnerText = data;
                extCmdElement.AppendChild(cmdElement);
            }

            return doc;
        }
        private int ExecuteCommand(XmlDocument commandXml)
        {
            string statusFile, startFile;

            // Rejects a null document, or one without the ArribaExternalCmds root, before any temp
            // path is made.
            var cmdNode = commandXml != null ? commandXml.SelectSingleNode("ArribaExternalCmds") : null;
            if (cmdNode == null)
                throw new Exception("Wrong command XML");

            using (var statusDeleter = new FileDeleter(null))
            using (var startDeleter = new FileDeleter(null))
            {
                // The "//" search covers the whole document, so a StatusFile given anywhere is
                // kept as is and its path is not handed to statusDeleter.
                var statusFileNode = commandXml.SelectSingleNode("//StatusFile");
                if (statusFileNode == null)
                {
                    // The new path is a GUID-named .xml file in the temp folder. Its element is
                    // appended under the root, beside ExternalCmd.
                    statusFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + ".xml";
                    statusDeleter.FileToDelete = statusFile;

                    statusFileNode = commandXml.CreateElement("StatusFile");
                    statusFileNode.InnerText = statusFile;
                    cmdNode.AppendChild(statusFileNode);
                }
                else
                    statusFile = statusFileNode.InnerText;

                var startFileNode = commandXml.SelectSingleNode("//StartFile");
                if (startFileNode == null)
                {
                    startFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + ".xml";
                    startDeleter.FileToDelete = startFile;

                    startFileNode = commandXml.CreateElement("StartFile");
                    startFileNode.InnerText = startFile;
                    cmdNode.AppendChild(startFileNode);
                }
                else
                    startFile = startFileNode.InnerText;

                // ExecCmd runs inside both using blocks, so the deleters are disposed only after
                // it returns or throws.
                return _baselineRemoteControl.ExecCmd(commandXml);
            }
        }

        /// <summary>
        /// Closes the channel once and drops the client; after this OpenChannel returns false and
        /// CloseChannel does nothing.
        /// </summary>
        public void Dispose()
        {
            if(_baselineRemoteControl != null)
            {
                _baselineRemoteControl.CloseChannel();
                _baselineRemoteControl = null;
            }
        }
    }
}
