/*
 * Card families an encoder may target, with Unknown as -1.
 */
namespace PrintCode
{
    public enum CardType
    {
        Unknown = -1,
        MifareClassic1K = 0,
        MifareDESFire = 1,
        MifareClassic4k = 2,
    }
}
