using System;

namespace CalvoTixExample
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("CalvoTix example");
        }
    }
}
