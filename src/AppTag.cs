/*
 * Six int-backed values numbered from zero in declared order, so inserting or reordering renumbers
 * them.
 */
namespace TellaRex;

internal enum AppTag { Kbtup, Lift3D, WhatsApp, Veil, Outlook, Teams }
