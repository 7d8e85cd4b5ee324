// Stand-in for a German TSE (technical security device): a folder holding its key, counters, clients, transactions and log messages; a missing folder is an unplugged TSE.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorleZo.Common.Utils;

namespace NorleZo.Fiscalisation.Implementation.Germany.Tse
{
    public enum TseDriver { Usb, Sd, Cloud }

    public enum TseStatus { Offline, Online }

    public class Tse(string directory)
    {
        class TseTransaction
        {
            public long Number { get; set; }
            public string ClientId { get; set; }
            public bool Finished { get; set; }
        }

        class TseState
        {
            public long SignatureCounter { get; set; }
            public List<string> Clients { get; set; } = [];
            public List<TseTransaction> Transactions { get; set; } = [];
        }

        static readonly object Sync = new();
        string StatePath => Path.Combine(directory, "state.json");
        string KeyPath => Path.Combine(directory, "key.pem");
        string LogDirectory => Path.Combine(directory, "logs");
        string ExportPath(string sessionId) => Path.Combine(directory, "export-" + sessionId + ".txt");

        public static Tse Create(string directory)
        {
            Directory.CreateDirectory(Path.Combine(directory, "logs"));
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            File.WriteAllText(Path.Combine(directory, "key.pem"), key.ExportPkcs8PrivateKeyPem());
            JsonHelper.WriteFile(Path.Combine(directory, "state.json"), new TseState());
            return new Tse(directory);
        }

        public TseStatus Status => Directory.Exists(directory) ? TseStatus.Online : TseStatus.Offline;

        public void ConnectTest()
        {
            if (Status == TseStatus.Offline)
                throw new TimeoutException("The TSE does not answer.");
        }

        T Change<T>(Func<TseState, T> change)
        {
            lock (Sync)
            {
                var state = Load();
                var result = change(state);
                JsonHelper.WriteFile(StatePath, state);
                return result;
            }
        }

        TseState Load()
        {
            ConnectTest();
            return JsonHelper.ReadFile<TseState>(StatePath);
        }

        public List<string> ListRegisteredClients() => Load().Clients;

        public void RegisterClient(string clientId) => Change(s =>
        {
            if (!s.Clients.Contains(clientId))
                s.Clients.Add(clientId);
            return true;
        });

        public List<long> ListStartedTransactions(Guid clientId) =>
            Load().Transactions.Where(t => t.ClientId == clientId.ToString() && !t.Finished).Select(t => t.Number).ToList();

        /// <summary>Starts a transaction of a registered client and returns its number.</summary>
        public long StartTransaction(string clientId, string processType, string processData) => Change(s =>
        {
            if (!s.Clients.Contains(clientId))
                throw new InvalidOperationException($"Client '{clientId}' is not registered on the TSE.");
            var transaction = new TseTransaction { Number = s.Transactions.Count + 1, ClientId = clientId };
            s.Transactions.Add(transaction);
            Log(s, transaction, "StartTransaction", processType, processData);
            return transaction.Number;
        });

        /// <summary>Finishes a started transaction; returns the signature counter and signature of its log message.</summary>
        public (long SignatureCounter, string Signature) FinishTransaction(string clientId, long transactionNumber, string processType, string processData) => Change(s =>
        {
            var transaction = s.Transactions.Single(t => t.Number == transactionNumber && t.ClientId == clientId && !t.Finished);
            transaction.Finished = true;
            return Log(s, transaction, "FinishTransaction", processType, processData);
        });

        /// <summary>Signs a log message "serial;counter;transaction;operation;time;client;process type;process data" and keeps it.</summary>
        (long, string) Log(TseState state, TseTransaction transaction, string operation, string processType, string processData)
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(KeyPath));
            var serial = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
            var counter = ++state.SignatureCounter;
            var data = $"{serial};{counter};{transaction.Number};{operation};{DateTimeOffset.Now:O};{transaction.ClientId};{processType};{processData}";
            var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256));
            File.WriteAllText(Path.Combine(LogDirectory, $"{counter:D10}_{transaction.Number}_{operation}.log"), data + "\n" + signature);
            return (counter, signature);
        }

        /// <summary>Writes a TAR of all log messages and returns the export's session id.</summary>
        public string ExportFullTar(Stream stream)
        {
            ConnectTest();
            var files = Directory.GetFiles(LogDirectory).Order().ToList();
            using (var tar = new TarWriter(stream, TarEntryFormat.Pax, leaveOpen: true))
                foreach (var file in files)
                    tar.WriteEntry(file, Path.GetFileName(file));
            var sessionId = Guid.NewGuid().ToString();
            File.WriteAllLines(ExportPath(sessionId), files.Select(Path.GetFileName));
            return sessionId;
        }

        /// <summary>Ends an export; with deleteData the exported log messages of finished transactions are deleted.</summary>
        public void CommitTarExport(string sessionId, bool deleteData)
        {
            var exported = File.ReadAllLines(ExportPath(sessionId));
            File.Delete(ExportPath(sessionId));
            if (!deleteData)
                return;
            var finished = Load().Transactions.Where(t => t.Finished).Select(t => t.Number.ToString()).ToHashSet();
            foreach (var file in exported.Where(f => finished.Contains(f.Split('_')[1])))
                File.Delete(Path.Combine(LogDirectory, file));
        }
    }
}
