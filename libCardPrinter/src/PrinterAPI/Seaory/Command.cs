namespace libCardPrinter.PrinterAPI.Seaory;

/// <summary>
/// Card movements passed to ExecCommand, valued from the SDK's CMD_* codes.
/// </summary>
internal enum Command : uint
{
    MoveFeedHopperToMediaInputToEncodingPositionToReadAndWrite = SeaorySdk.CMD_MOVE_CARD_TO_CONTACT,
    MoveFeedHopperToMediaInputToRfAntenna = SeaorySdk.CMD_MOVE_CARD_TO_CONTACTLESS,
    MoveRejectToMediaOutputAndRejectCardBox = SeaorySdk.CMD_MOVE_CARD_TO_REJECT_BOX_FRONT,
    MoveRejectToMediaOutputAndMediaOutput = SeaorySdk.CMD_MOVE_CARD_TO_FRONT,
}
