/*
 * Keys conveyor line data points by name; the five Write-prefixed members 5–9 mirror members 0–4
 * in the same order.
 */
namespace GalviTix.ConveyorLineJob
{


    public enum ConveyorLineDBName
    {
        InteractiveSignal = 0,
        ConveyorLineBarcode = 1,
        ConveyorLineTargetAddress = 2,
        ConveyorLineTaskNum = 3,
        ConveyorLineTrayType = 4,
        WriteInteractiveSignal = 5,
        WriteConveyorLineBarcode = 6,
        WriteConveyorLineTargetAddress = 7,
        WriteConveyorLineTaskNum = 8,
        WriteConveyorLineTrayType = 9
    }
}
