using System;
using System.Collections.Generic;

namespace SiruChaCreate
{
    static class Program
    {
        /// <summary>
        /// Loads every character under the user-data folder in args[0], prints the errors and then
        /// the characters, and saves each data folder named after it.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("SiruChaCreate <user data folder> [data folder to save]...");
                return;
            }
            SelectUserData.userDataFolderName = args[0];

            var errors = new List<string>();
            var datas = CharData.fromAllFolder(errors);
            foreach (var e in errors)
            {
                Console.WriteLine(e);
            }
            foreach (var d in datas)
            {
                Console.WriteLine(d.UserDataName + "\\" + d.FileName + "," + d.Name);
            }
            for (int i = 1; i < args.Length; ++i)
            {
                CharData.dataSave(args[i], datas);
            }
        }
    }
}
