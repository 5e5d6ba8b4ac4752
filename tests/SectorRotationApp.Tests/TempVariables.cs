using System;
using System.Collections.Generic;
using System.IO;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// Points each environment variable at its own folder under a temporary root; Dispose puts the
    /// variables back and deletes the root.
    /// </summary>
    internal sealed class TempVariables : IDisposable
    {
        private readonly Dictionary<string, string> _old = new Dictionary<string, string>();

        public TempVariables(params string[] variables)
        {
            foreach (string variable in variables)
            {
                _old[variable] = Environment.GetEnvironmentVariable(variable);
                Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, variable)).FullName);
            }
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "torriza-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            foreach (var old in _old)
            {
                Environment.SetEnvironmentVariable(old.Key, old.Value);
            }
            Directory.Delete(Root, true);
        }
    }
}
