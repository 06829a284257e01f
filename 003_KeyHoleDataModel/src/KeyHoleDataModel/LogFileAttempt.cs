namespace KeyHoleDataModel
{
    // One log-folder candidate that was tried, with whether it worked and why it was rejected.
    public sealed record LogFileAttempt(string Folder, bool Ok, string Error);
}
