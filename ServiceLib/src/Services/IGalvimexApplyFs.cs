/*
 * Narrow contract for every disk and process effect of the update helper's swap, so the swap logic
 * can run against a fake disk in tests.
 */
namespace ServiceLib.Services;

// Everything the apply helper may do to disk and processes, as one narrow seam.
public interface IGalvimexApplyFs
{
    /// Blocks until the process exited; true = gone or already gone.
    bool WaitForExit(int pid, TimeSpan timeout);

    bool Exists(string path);

    int CountFiles(string dir);

    void Rename(string from, string to);

    void CopyTree(string from, string to);

    void DeleteTree(string path);

    void Start(string exe);

    void Sleep(TimeSpan t);
}
