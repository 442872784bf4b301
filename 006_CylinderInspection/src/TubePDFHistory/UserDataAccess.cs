/*
 * Enumerates three PdfRollDefectVersion values: rdvActive, rdvInactive and rdvCopy.
 */
namespace TubePDFHistory
{
    public enum PdfRollDefectVersion
    {
        rdvActive, rdvInactive, rdvCopy
    }
}
