namespace Example
{
    using System;
    using System.Linq;

    public static class Program
    {
        /// <summary>
        /// example DATA USERNAME SESSIONKEY STATION [TILE ...]; then one command a line.
        /// </summary>
        public static void Main(string[] args)
        {
            using (Phone.Start(args[0], args[1], args[2], args[3], args.Skip(4)))
            {
                for (string command = "help"; command != null; command = Console.ReadLine())
                {
                    Console.Write(Phone.Execute(command));
                }
            }
        }
    }
}
