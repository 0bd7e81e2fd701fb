/*
 * Signals a critical failure that requires restoring from the backup folder, keeping the cause as
 * inner exception.
 */
using System;
using System.Linq;

namespace NorraZo
{
    public class BackupRequiredException : Exception
    {
        public BackupRequiredException(Exception ex)
            : base("A critical error has occurred. Restoring from backup folder required.", ex)
        { }
    }
}
