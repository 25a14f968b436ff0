/*
 * Deletes a directory tree recursively when disposed or finalized, whichever comes first.
 */
namespace iTWO.Interfaces.Helper
{
    using System;
    using System.IO;

    public class DirDeleter : IDisposable
    {
        public string DirToDelete { get; set; }
        public DirDeleter(string dir = null)
        {
            DirToDelete = dir;
        }

        ~DirDeleter()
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
                if (!string.IsNullOrEmpty(DirToDelete) && Directory.Exists(DirToDelete))
                {
                    System.IO.Directory.Delete(DirToDelete, true);
                }
            }
            catch (Exception)
            {
            }

            // Cleared even after a failed or skipped delete, so a second Dispose or the finalizer
            // does nothing; errors are swallowed above.
            DirToDelete = null;
        }
    }
}
