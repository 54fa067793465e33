/*
 * Holds one static object instance, WorkerImportBilder, shared process-wide.
 */
namespace BilderConnector.BCTools
{
    static class Semaphore
    {
        public static object WorkerImportBilder = new object();
    }
}
