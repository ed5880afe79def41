namespace libCardPrinter.PrinterAPI.Jvc;

// The values of these types are the raw bytes the driver writes into its inquiry, position and
// ink buffers; nothing in this library names a single value.

internal enum JvcInkCode
{
}

internal enum ContactOption
{
}

internal enum JvcCardPosition
{
}

internal enum JvcLoadMode
{
}
