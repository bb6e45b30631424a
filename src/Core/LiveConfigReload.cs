/*
 * Polls a BepInEx config file from Tick at most every half second and reloads it when its write
 * time and length change. Each reading is compared with the stamp last loaded and a pending
 * candidate. File and access errors go to the report callback once, until a reload succeeds.
 */
using System;
using System.IO;
using BepInEx.Configuration;

namespace PocketCart.Core
{
    // Reload only once the config file's stamp has changed and stayed the same over
    // two polls. Another mod's save can still be rewriting their shared file.
    internal sealed class LiveConfigReload
    {
        private readonly ConfigFile _config;
        private readonly Action<Exception> _report;
        private Stamp _loaded;
        private Stamp _candidate;
        private float _next;
        private bool _warned;

        internal LiveConfigReload(ConfigFile config, Action<Exception> report)
        {
            _config = config;
            _report = report;
            try { _loaded = _candidate = Stamp.Read(config.ConfigFilePath); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal void Tick(float now)
        {
            if (now < _next) return;
            _next = now + 0.5f;
            try
            {
                var observed = Stamp.Read(_config.ConfigFilePath);
                // A missing or empty file has Length 0 and is skipped, so the current settings
                // stay.
                if (observed.Length == 0) return;
                if (observed.Equals(_loaded)) { _candidate = observed; return; }
                // A new stamp is only recorded here; the reload waits for the next poll to read
                // the same stamp.
                if (!observed.Equals(_candidate)) { _candidate = observed; return; }
                bool save = _config.SaveOnConfigSet;
                // Saving is off during Reload so the values it sets do not write the file back;
                // finally restores it even if Reload throws.
                _config.SaveOnConfigSet = false;
                try { _config.Reload(); }
                finally { _config.SaveOnConfigSet = save; }
                _loaded = _candidate = Stamp.Read(_config.ConfigFilePath);
                _warned = false;
            }
            catch (IOException e) { Report(e); }
            catch (UnauthorizedAccessException e) { Report(e); }
        }

        private void Report(Exception ex)
        {
            // A successful reload clears _warned, so a later failure is reported again.
            if (!_warned) _report?.Invoke(ex);
            _warned = true;
        }

        private struct Stamp : IEquatable<Stamp>
        {
            internal long Write, Length;

            internal static Stamp Read(string path)
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? new Stamp { Write = info.LastWriteTimeUtc.Ticks, Length = info.Length }
                    : new Stamp();
            }

            public bool Equals(Stamp other) => Write == other.Write && Length == other.Length;
        }
    }
}
