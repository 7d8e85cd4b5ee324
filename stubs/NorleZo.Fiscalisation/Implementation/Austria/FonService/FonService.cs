// Stand-in for the Austrian tax office's FinanzOnline service (a tax-office server): registration state kept per client.
using System;
using System.Collections.Generic;
using System.IO;
using NorleZo.Common.Utils;

namespace NorleZo.Fiscalisation.Implementation.Austria.FonService
{
    public enum SecurityCertificateDropoutReason { Defect, Lost, Stolen, Other }

    public enum CashRegisterDropoutReason { Defect, Lost, Stolen, Closed, Other }

    /// <summary>
    /// Registrations of signature devices and cash registers, each in operation (true) or dropped
    /// out (false). Every call answers whether it changed the state.
    /// </summary>
    public class FonService(string directory)
    {
        readonly string _path = Path.Combine(directory, "finanzOnline.json");

        Dictionary<string, bool> Load() => File.Exists(_path) ? JsonHelper.ReadFile<Dictionary<string, bool>>(_path) : [];

        bool Change(Func<Dictionary<string, bool>, bool> change)
        {
            lock (this)
            {
                var registrations = Load();
                if (!change(registrations))
                    return false;
                JsonHelper.WriteFile(_path, registrations);
                return true;
            }
        }

        static bool Switch(Dictionary<string, bool> registrations, string registration, bool inOperation)
        {
            if (!registrations.TryGetValue(registration, out var current) || current == inOperation)
                return false;
            registrations[registration] = inOperation;
            return true;
        }

        public bool Register(string registration) => Change(r => r.TryAdd(registration, true));

        public bool Dropout(string registration, Enum reason, DateTime? date) => Change(r => Switch(r, registration, false));

        public bool Recommission(string registration, DateTime date) => Change(r => Switch(r, registration, true));

        public bool IsRegistered(string registration) => Load().ContainsKey(registration);

        public bool IsInOperation(string registration) => Load().GetValueOrDefault(registration);
    }
}
