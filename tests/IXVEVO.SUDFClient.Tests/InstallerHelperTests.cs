/*
 * Runs the InstallerHelper.exe built beside the tests as a mono child process and asserts on its
 * exit code. The first argument is the question, HEP or P21, and one environment variable carries
 * the state the helper reads. Run removes the inherited variable before optionally setting it, so
 * the null cases really run with the variable absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Runs InstallerHelper.exe (built next to the tests) under Mono with the states that the
    /// hp.Platform.Shared stand-in reads from the environment; null leaves the variable unset.
    /// </summary>
    public class InstallerHelperTests
    {
        /// <summary>
        /// Only "Armed" gives exit code 1. Both "Inactive" and a missing variable give 0.
        /// </summary>
        [Theory]
        [InlineData("Armed", 1)]
        [InlineData("Inactive", 0)]
        [InlineData(null, 0)]
        public void Hep_AnswersByActivationState(string state, int expected)
        {
            Assert.Equal(expected, Run("HEP", "HEP_ACTIVATION_STATE", state));
        }

        /// <summary>
        /// "1" gives exit code 1. Both "65535" and a missing variable give 0.
        /// </summary>
        [Theory]
        [InlineData("65535", 0)]
        [InlineData("1", 1)]
        [InlineData(null, 0)]
        public void P21_AnswersByProvisionState(string state, int expected)
        {
            Assert.Equal(expected, Run("P21", "P21_PROVISION_STATE", state));
        }

        private static int Run(string question, string variable, string value)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerHelper.exe");
            // EnvironmentVariables is only honoured when UseShellExecute is false. The exe path is
            // quoted so that a base directory containing spaces still works.
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {question}") { UseShellExecute = false };
            // The start info begins with a copy of this process's environment, so a value set in
            // the test run would otherwise leak into the null case.
            info.EnvironmentVariables.Remove(variable);
            if (value != null)
                info.EnvironmentVariables[variable] = value;
            using (Process process = Process.Start(info))
            {
                // There is no timeout here, so a helper that never exits hangs the test.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
