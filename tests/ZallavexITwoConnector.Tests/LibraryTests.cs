/*
 * Checks helpers from the iTWO service client library and the connector's logging, none of which
 * needs a backend. A BaselineServices with no iTWO has no channel and rejects commands, and the
 * file and folder deleters remove their path on the first Dispose only. Task logging is expected
 * to reach Trace listeners, and the logging service to write a marker into a connector-*.log file
 * in its log directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CALBETO.iTWO.ServiceClient;
using CALBETO.Visual.iTWO.Interfaces;
using iTWO.Interfaces.Helper;
using Xunit;

namespace Zallavex.ITwoConnector.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void BaselineServicesWithoutITwoHasNoChannel()
        {
            var services = new BaselineServices("V25");
            // With no iTWO on the machine, OpenChannel and TestChannel are expected to fail and
            // URI to stay empty.
            Assert.False(services.OpenChannel());
            Assert.Equal("", services.URI);
            Assert.False(services.TestChannel());
            var file = Path.GetTempFileName();
            // ExecCmd gets a real command file; the expected exception names the missing WCF
            // proxy.
            File.WriteAllText(file, "<ArribaExternalCmds><ExternalCmd><Cmd>Test</Cmd></ExternalCmd></ArribaExternalCmds>");
            using (new FileDeleter(file))
            {
                Assert.Equal("ExecCmd: WCF proxy not existing", Assert.Throws<Exception>(() => services.ExecCmd(file)).Message);
            }
        }

        [Fact]
        public void DeletersRemoveTheirPathOnce()
        {
            var file = Path.GetTempFileName();
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            var fileDeleter = new FileDeleter(file);
            var dirDeleter = new DirDeleter(dir);

            fileDeleter.Dispose();
            dirDeleter.Dispose();
            Assert.False(File.Exists(file));
            Assert.False(Directory.Exists(dir));

            // The path exists again before the second Dispose, and the test expects that Dispose
            // to leave it alone.
            File.WriteAllText(file, "");
            fileDeleter.Dispose();
            Assert.True(File.Exists(file));
            File.Delete(file);
        }

        [Fact]
        public void TaskLoggingWritesInfoToTrace()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                new BaselineTaskLogging().WriteLine(EBaselineTaskLoggingLevel.Info, "message");
                // Flushing pushes the written line into the StringWriter before it is read.
                Trace.Flush();
                Assert.Contains("Info: message", writer.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void LoggingWritesToDailyFile()
        {
            // A fresh GUID, so only a line written in this run can match.
            var marker = Guid.NewGuid().ToString();
            LoggingService.CloseAndFlush();
            LoggingService.Initialize();
            LoggingService.Log(marker);

            var logged = Directory.GetFiles(LoggingService.GetLogDirectory(), "connector-*.log").Any(file =>
            {
                // The logger may still hold the file open for writing, so the file is opened with
                // FileShare.ReadWrite, which lets that other handle keep writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Contains(marker);
                }
            });
            Assert.True(logged);
        }
    }
}
