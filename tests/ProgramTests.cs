/*
 * Runs the i2cpwr program's entry point in-process against a temporary JSON repository named by
 * WMI_REPOSITORY, capturing what it prints. Each test writes a repository, invokes the program
 * with arguments, then compares the printed lines and reads the file back to check the Enable
 * flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;

namespace i2cpwr.Tests
{
    // One class: the tests set process-wide state (environment, console).
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Only the first two devices have I2C Host Controller descriptions, so the tests expect
        /// those two flags to change while the third stays true.
        /// </summary>
        const string Repository = """
            {"root\\CIMV2":{"Win32_PnPEntity":[
              {"Description":"Intel(R) Serial IO I2C Host Controller - A368","DeviceID":"PCI\\A"},
              {"Description":"Intel(R) Serial IO I2C Host Controller - 9DE8","DeviceID":"PCI\\B"},
              {"Description":"Other Controller","DeviceID":"PCI\\C"}]},
             "root\\WMI":{"MSPower_DeviceEnable":[
              {"InstanceName":"PCI\\A_0","Enable":true},
              {"InstanceName":"PCI\\B_0","Enable":true},
              {"InstanceName":"PCI\\C_0","Enable":true}]}}
            """;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own file, deleted in
        /// Dispose.
        /// </summary>
        readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        string Run(string repository, params string[] args)
        {
            // Passing null keeps the file as the previous run left it, so a later run sees earlier
            // writes.
            if (repository != null)
                File.WriteAllText(file, repository);
            var output = new StringWriter();
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
            // Main is static, hence the null target; args is passed as its single string[]
            // parameter.
            Assembly.Load("i2cpwr").EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        /// <summary>
        /// Flags come out in repository order, e.g. "false,false,true" after switching off the
        /// first two.
        /// </summary>
        string Enables() => string.Join(",",
            JsonNode.Parse(File.ReadAllText(file))["root\\WMI"]["MSPower_DeviceEnable"].AsArray().Select(d => d["Enable"]));

        [Fact]
        public void ZeroTurnsBothControllersOffAndOneTurnsThemOn()
        {
            Assert.Equal("Success set Enable = False\nSuccess set Enable = False\n", Run(Repository, "0"));
            Assert.Equal("false,false,true", Enables());
            Assert.Equal("Success set Enable = True\nSuccess set Enable = True\n", Run(null, "1"));
            Assert.Equal("true,true,true", Enables());
        }

        [Fact]
        public void FailsWithoutArgumentControllerOrPowerClass()
        {
            Assert.Equal("Failed\n", Run(Repository));
            Assert.Equal(Repository, File.ReadAllText(file));

            // Renaming "Host" to "Other" leaves no description naming a host controller.
            var noController = Repository.Replace("Host", "Other");
            Assert.Equal("Failed\n", Run(noController, "0"));
            Assert.Equal(noController, File.ReadAllText(file));

            // Renaming the power class makes the stub's searcher throw "Invalid class".
            Assert.Equal("Invalid class\nInvalid class\nFailed\n", Run(Repository.Replace("MSPower_DeviceEnable", "Other"), "0"));
        }
    }
}
