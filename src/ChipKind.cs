/*
 * Four byte-backed values numbered zero to three in declared order.
 */
namespace TellaRex;

internal enum ChipKind : byte { Recent, Logos, Cat, Tag }
