/*
 * Internal enum of five resume points, from DATA_TRANSFER to COMMIT.
 */
namespace Zalvito
{
    internal enum ResumePoints
    {
        DATA_TRANSFER,
        VALIDATION,
        TRANSFER_COMPLETE,
        IN_PROGRESS,
        COMMIT
    }
}
