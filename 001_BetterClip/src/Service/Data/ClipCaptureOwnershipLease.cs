/*
 * Guards capture for one database with two lock files opened exclusively. The database path is
 * normalized and hashed, so every lease for one database, whatever its letter case or trailing
 * separators, resolves to the same main-intent and capture-owner files. Each lock is held exactly
 * as long as its FileStream stays open, and the two are taken and released independently.
 * ProbeMainIntent checks the main-intent lock without keeping it, and Dispose releases capture
 * before main intent.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BetterClip.Service.Data
{
    /// <summary>
    /// Both lock objects are file handles opened without sharing.
    /// </summary>
    public sealed class ClipCaptureOwnershipLease : IDisposable
    {
        private readonly string _mainIntentPath;
        private readonly string _captureOwnerPath;
        private FileStream _mainIntent;
        private FileStream _captureOwner;

        public ClipCaptureOwnershipLease(string dbFilePath, string lockDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(dbFilePath))
                throw new ArgumentException("Database path is required.", nameof(dbFilePath));

            // The path is made full, stripped of trailing separators and upper-cased, so
            // "C:\Data\clip.db" and "c:\data\CLIP.DB\" produce the same fingerprint.
            string normalized = Path.GetFullPath(dbFilePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            string directory = lockDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BetterClip",
                "CaptureOwnership");

            using (SHA256 sha = SHA256.Create())
            {
                // The SHA-256 digest becomes 64 uppercase hex characters once the dashes are
                // removed, which gives a file name of fixed length with no path characters.
                string fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized)))
                    .Replace("-", string.Empty);
                _mainIntentPath = Path.Combine(directory, fingerprint + ".main-intent.lock");
                _captureOwnerPath = Path.Combine(directory, fingerprint + ".capture-owner.lock");
            }
        }

        public bool HasMainIntent { get { return _mainIntent != null; } }

        public bool HasCaptureOwnership { get { return _captureOwner != null; } }

        public bool TryAcquireMainIntent(Action<Exception> reportFailure)
        {
            // Acquiring again while the lock is already held returns true without reopening the
            // file.
            if (_mainIntent != null)
                return true;

            _mainIntent = TryOpenExclusive(_mainIntentPath, reportFailure);
            return _mainIntent != null;
        }

        public bool TryAcquireCapture(Action<Exception> reportFailure)
        {
            if (_captureOwner != null)
                return true;

            _captureOwner = TryOpenExclusive(_captureOwnerPath, reportFailure);
            return _captureOwner != null;
        }

        public ClipCaptureMainIntentState ProbeMainIntent(Action<Exception> reportFailure)
        {
            if (_mainIntent != null)
                return ClipCaptureMainIntentState.Held;

            // The probe opens the lock and disposes it at once. A sharing violation means another
            // handle holds the lock, and any other failure is reported and yields Unknown.
            // Disposing a null probe in the using block is allowed.
            using (var probe = TryOpenExclusive(_mainIntentPath, reportFailure, out var contended))
                return probe != null ? ClipCaptureMainIntentState.Free
                    : contended ? ClipCaptureMainIntentState.Held
                    : ClipCaptureMainIntentState.Unknown;
        }

        public void ReleaseCapture()
        {
            // Closing the handle is what frees the lock, and the lock file itself stays on disk.
            // Calling this when the lock is not held does nothing.
            _captureOwner?.Dispose();
            _captureOwner = null;
        }

        public void ReleaseMainIntent()
        {
            _mainIntent?.Dispose();
            _mainIntent = null;
        }

        public void Dispose()
        {
            ReleaseCapture();
            ReleaseMainIntent();
        }

        private static FileStream TryOpenExclusive(string path, Action<Exception> reportFailure)
        {
            return TryOpenExclusive(path, reportFailure, out _);
        }

        private static FileStream TryOpenExclusive(
            string path,
            Action<Exception> reportFailure,
            out bool contended)
        {
            contended = false;
            try
            {
                // Creates the lock directory on first use; an exclusive open of an existing file
                // fails while any other handle has it open.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException error) when (IsSharingViolation(error))
            {
                // Contention is expected and is not passed to reportFailure; only other exceptions
                // are.
                contended = true;
                return null;
            }
            catch (Exception error)
            {
                reportFailure(error);
                return null;
            }
        }

        private static bool IsSharingViolation(IOException error)
        {
            // The low 16 bits of HResult are compared with 32 and 33, and either value is treated
            // as contention.
            int code = error.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }
    }
}
