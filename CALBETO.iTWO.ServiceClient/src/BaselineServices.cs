/*
 * Client for a local WCF named-pipe service that takes a command as serialized XML bytes and
 * replies with XML. BaselineServices builds the pipe address from a product version and either an
 * instance number or the user name, then opens an ExecCmdClient on it. The endpoint, binding and
 * proxy fields hold the channel state that TestChannel checks and CloseChannel clears. OpenChannel
 * must succeed before ExecCmd is called. ExecCmd sends the document and reads an integer from the
 * reply's RetValue element.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using System.IO;

namespace CALBETO.iTWO.ServiceClient
{
	[ServiceContractAttribute(
	Namespace = "http://www.vendor.example/CALBETO.iTWO.baseline")]
	interface IExecCmd {
	
		/// <summary>
		/// WCF matches requests to this operation by this Action string, so it has to agree with
		/// the one the service uses.
		/// </summary>
		[OperationContractAttribute(Action="http://www.vendor.example/CALBETO.iTWO.baseline/IExecCmd/ExecCmd")]
		System.Byte[] ExecCmd(System.Byte[] CmdXML);
	}
	internal class ExecCmdClient : System.ServiceModel.ClientBase<IExecCmd>, IExecCmd {
		
		public ExecCmdClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(binding, remoteAddress) {
		}
		
		public System.Byte[] ExecCmd(System.Byte[] CmdXML) {
			return base.Channel.ExecCmd(CmdXML);
		}
	}

	public class BaselineServices
	{
		private const string LogPrefix = "##BaselineServices-";
		
		public string ProductVersion { get; private set; }
		public string URI { get; private set; }

		private EndpointAddress endpoint = null;
		private NetNamedPipeBinding binding = null;
		private ExecCmdClient proxy = null;

		/// <summary>
		/// An empty or null version falls back to the CALBETO_SERVICEVERSION environment variable,
		/// which may itself be unset and leave the version null.
		/// </summary>
		public BaselineServices(string productVersion)
		{
			ProductVersion = productVersion;
			if (string.IsNullOrEmpty(ProductVersion))
			{
				ProductVersion = System.Environment.GetEnvironmentVariable("CALBETO_SERVICEVERSION");
			}
			Trace.WriteLine(LogPrefix + string.Format("Create for '{0}'", ProductVersion));
		}

		public bool OpenChannel()
		{
			// URI is cleared first, so after a failed open it stays empty.
			URI = string.Empty;
			var instanceNo = System.Environment.GetEnvironmentVariable("CALBETO_INSTANCENO");
			var uri = string.IsNullOrEmpty(instanceNo) ? string.Format("net.pipe://localhost/CALBETO.iTWO.{0}.{1}.IExecCmd", ProductVersion, System.Environment.UserName) : string.Format("net.pipe://localhost/CALBETO.iTWO.{0}.I{1}.IExecCmd", ProductVersion, instanceNo);
			if (OpenChannel(uri))
			{
				URI = uri;
				return true;
			}
			return false;
		}

		private bool OpenChannel(string uri)
		{
			try
			{
				Trace.WriteLine(LogPrefix + string.Format("OpenChannel({0})", uri));
				
				endpoint = new EndpointAddress(uri);

				try
				{
					// This tries a binding configuration named "iTWO-Baseline" from the
					// application config. If that throws, the error is logged and the code-built
					// binding below is used.
					binding = new NetNamedPipeBinding("iTWO-Baseline");
				}
				catch (Exception e)
				{
					Trace.WriteLine(LogPrefix + string.Format("OpenChannel: NetNamedPipeBinding-Exception '{0}' ({1})", e.Message, e.InnerException?.Message));
				}

				if (binding == null)
				{
					// The fallback binding has no security, 24-hour send and receive timeouts, and
					// limits of 10,000,000 bytes on messages, strings and arrays.
					binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
					binding.ReceiveTimeout = new TimeSpan(24, 0, 0);
					binding.SendTimeout = new TimeSpan(24, 0, 0);
					binding.MaxBufferPoolSize = 50000000;
					binding.MaxBufferSize = 10000000;
					binding.MaxReceivedMessageSize = 10000000;
					binding.ReaderQuotas.MaxStringContentLength = 10000000;
					binding.ReaderQuotas.MaxArrayLength = 10000000;
					binding.ReaderQuotas.MaxBytesPerRead = 10000000;
				}
				proxy = new ExecCmdClient(binding, endpoint);
				proxy.Open();
			}
			catch (Exception e)
			{
				// Any failure resets all three fields, so TestChannel reports false afterwards.
				endpoint = null;
				binding = null;
				proxy = null;
				Trace.WriteLine(LogPrefix + string.Format("OpenChannel: Exception '{0}' ({1})", e.Message, e.InnerException?.Message));
				return false;
			}
			if (proxy != null)
			{
				// Success means the proxy actually reached the Opened state.
				return proxy.State == CommunicationState.Opened;
			}
			return false;
		}

		public bool TestChannel()
		{
			if (endpoint == null ||
				binding == null ||
				proxy == null ||
				proxy.State != CommunicationState.Opened)
			{
				Trace.WriteLine(LogPrefix + "TestChannel => false");
				return false;
			}

			Trace.WriteLine(LogPrefix + "TestChannel => true");
			return true;
		}

		public void CloseChannel()
		{
			if (proxy != null)
			{
				try
				{
					proxy.Close();
				}
				catch (Exception e)
				{
					Trace.WriteLine(LogPrefix + string.Format("CloseChannel: Exception '{0}' ({1})", e.Message, e.InnerException?.Message));
				}
				// The proxy is dropped even when Close threw.
				proxy = null;
			}
			binding = null;
			endpoint = null;
		}

		public int ExecCmd(string cmdFile)
		{
			if (proxy == null)
			{
				throw new Exception("ExecCmd: WCF proxy not existing");
			}
			var cmdDocument = new XmlDocument();
			cmdDocument.Load(cmdFile);
			return ExecCmd(cmdDocument);
		}

		public int ExecCmd(XmlDocument cmdXml)
		{
			var cmd = "";
			// "//Cmd" finds the first Cmd element at any depth. Its text is used only for logging
			// and for the CloseApp case.
			var cmdNode = cmdXml.SelectSingleNode("//Cmd");
			if (cmdNode != null)
			{
				cmd = cmdNode.InnerText;
			}

			Trace.WriteLine(LogPrefix + string.Format("ExecCmd({0})", cmd));

			var inputStream = new MemoryStream();
			cmdXml.Save(inputStream);

			var outputBytes = proxy.ExecCmd(inputStream.ToArray());
			if (outputBytes == null)
			{
				// A null reply counts as success (0) only for CloseApp. For every other command it
				// is an error.
				if (cmd == "CloseApp")
				{
					return 0;
				}
				throw new Exception("ExecCmd: Command returned null");
			}
			if (outputBytes.Length > 0)
			{
				inputStream.Dispose();
				inputStream = new MemoryStream(outputBytes);
				var resultDocument = new XmlDocument();
				resultDocument.Load(inputStream);
				var retNode = resultDocument.SelectSingleNode("//RetValue");
				if (retNode != null)
				{
					Trace.WriteLine(LogPrefix + string.Format("ExecCmd => {0}", retNode.InnerText));
					// XmlConvert.ToInt32 throws if the RetValue text is not a valid integer.
					return XmlConvert.ToInt32(retNode.InnerText);
				}
			}
			// -1000 is returned when the reply is empty or has no RetValue element.
			return -1000;
		}
	}
}
