// Stand-in for the licensing library's hidden text encoding choice, which is not in this source.
internal enum BackupFrequency
{
    Default,
}
