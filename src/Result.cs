/*
 * Labels a fever check as either normal or abnormal.
 */
namespace FeverDetection
{
    public enum Result
    {
        normal,
        abnormal
    }
}
