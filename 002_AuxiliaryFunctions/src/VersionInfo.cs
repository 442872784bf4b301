/*
 * Keeps the version text as internal compile-time constants, with the missing-XML-comment warning
 * CS1591 switched off around the struct.
 */
#pragma warning disable CS1591
struct TubeScanVersionStruct
{
    internal const string TubeScanVersion = "4.17.1.877";
    internal const string TubeScanVersionExtension = "";
}
#pragma warning restore CS1591
