namespace AnhangExporter.Core
{
    /// <summary>
    /// Dateiauffang
    /// </summary>
    public static class FileExtension
    {
        /// <summary>
        /// Wertet eine Funktion aus, indem bei Erfolg true, ohne Erfolg nach timemout erneut versucht wird - bis die repetitions zu Ende gehen
        /// </summary>
        /// <remarks>
        /// Kann genutzt werden, um in einer Schleife Interrupts auszuführen, wenn eine Datei noch von einem anderem Programm benutzt wird oder eine Datenbank oder eine API gesperrt sind
        /// </remarks>
        /// <param name="checkFunc">Die zu prüfende Funktion</param>
        /// <param name="repetitions">Anzahl an Versuchen (Standard: 5)</param>
        /// <param name="timemoutMs">Timeout im Millisekunden</param>
        public static async Task<bool> LoopWait(Func<bool> checkFunc, int repetitions = 5, int timemoutMs = 2000)
        {
            // Calls checkFunc up to repetitions times and waits timemoutMs after each failed call,
            // including the last. With the defaults that is 5 calls and up to 10 s of waiting. A
            // repetitions of 0 or less returns false without a call.
            int currentRep = 1;
            while (currentRep <= repetitions)
            {
                if (checkFunc.Invoke())
                {
                    return true;
                }
                await Task.Delay(timemoutMs);
                currentRep++;
            }
            return false;
        }

        /// <summary>
        /// FileShare.None fails while any other handle is open. A missing file raises
        /// FileNotFoundException, which is an IOException, and so also counts as locked. Other
        /// exceptions such as access denied are not caught.
        /// </summary>
        public static bool IsFileLocked(this string file)
        {
            //prüft ob eine Datei noch von einem anderen Programm benutzt wird
            FileInfo fileInfo = new(file);
            try
            {
                using FileStream stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }

            //file is not locked
            return false;
        }
    }
}
