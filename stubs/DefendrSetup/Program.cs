// Stand-in for the Defendr installer (DefendrSetup.exe): prints its arguments and ends.
namespace defendr.Setup
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            System.Console.WriteLine("DefendrSetup " + string.Join(" ", args));
        }
    }
}
