// Stand-in for the hidden half of the licensing library's HexDecoder: its alphabet is the license
// key alphabet that LicenseFileManager holds.
static partial class HexDecoder
{
    const string BinaryToTextEncoding = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
}
