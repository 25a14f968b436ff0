/*
 * Deletes one file when disposed or finalized, whichever comes first, ignoring any error the
 * delete raises.
 */
namespace iTWO.Interfaces.Helper
{
    using System;
    using System.IO;

    public class FileDeleter : IDisposable
    {
        public string FileToDelete { get; set; }
        public FileDeleter(string file)
        {
            FileToDelete = file;
        }

        ~FileDeleter()
        {
            this.Delete();
        }

        public void Dispose()
        {
            this.Delete();
        }

        private void Delete()
        {
            try
            {
                if (!string.IsNullOrEmpty(FileToDelete) && File.Exists(FileToDelete))
                {
                    File.Delete(FileToDelete);
                }
            }
            catch (Exception)
            {
            }

            // Clearing the path makes every later Delete a no-op, so the finalizer that still runs
            // after Dispose leaves the path alone.
            FileToDelete = null;
        }
    }
}
