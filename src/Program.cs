/*
 * Runs one upload and maps its result to the exit code: 0 for success, 1 for failure.
 */
namespace sydenor.printhub.notify
{
    static class Program
    {
        static int Main()
        {
            return new UploadFile().upload() ? 0 : 1;
        }
    }
}
