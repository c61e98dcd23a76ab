using System;
using System.IO;
using System.Threading.Tasks;

namespace AnhangExporter.Core
{
    public static class FileExtension
    {
        /// <summary>
        /// Wartet auf einen "true" Rückgabewert einer Überprüfung, welche mehrfach ausgeführt wird
        /// </summary>
        /// <param name="checkFunc"></param>
        /// <param name="repetitions"></param>
        /// <param name="timemoutMs"></param>
        /// <returns></returns>
        public static async Task<bool> LoopWait(Func<bool> checkFunc, int repetitions = 5, int timemoutMs=2000)
        {
            var currentRep = 1;
            while (currentRep <= repetitions)
            {
                if (checkFunc.Invoke())
                    return true;
                await Task.Delay(timemoutMs);
                
                currentRep++;
            }
            return false;
        }

        /// <summary>
        /// Überprüft, ob eine Datei von einem anderen verwendet wird
        /// </summary>
        /// <param name="file">Der Pfad zur Datei</param>
        /// <returns>true=Datei ist gesperrt, false=Datei ist nicht gesperrt</returns>
        public static bool IsFileLocked(string file)
        {
            FileInfo fileInfo = new FileInfo(file);
            try
            {
                using (FileStream stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException ex)
            {
                //Die IOException ist für die Logik nicht wichtig
                //-> Datei ist wirklich gesperrt
                return true;
            }

            //Datei ist nicht gesperrt
            return false;
        }
    }
}
