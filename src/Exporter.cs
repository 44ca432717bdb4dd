using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MatchTablets
{
    // Zips del informe en BepInEx/MLReport, uno por partido.
    public static class Exporter
    {
        static string Dir()
        {
            string d = Path.Combine(BepInEx.Paths.BepInExRootPath, "MLReport");
            Directory.CreateDirectory(d);
            return d;
        }

        // Zip nuevo con los archivos del partido (los que nombran a todos los equipos); null si no hay.
        public static string ExportFor(List<string> names)
        {
            if (names == null || names.Count == 0) return null;
            var fs = new List<string>();
            foreach (var f in Directory.GetFiles(Dir()))
            {
                if (f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                string n = MatchReport.Norm(Path.GetFileName(f));
                if (names.TrueForAll(x => n.Contains(MatchReport.Norm(x)))) fs.Add(f);
            }
            if (fs.Count == 0) return null;
            string zip = NextZip();
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var f in fs) za.CreateEntryFromFile(f, Path.GetFileName(f));
            return zip;
        }

        // informe_NNN.zip, uno más que el mayor que haya.
        public static string NextZip()
        {
            string d = Dir();
            int max = 0;
            foreach (var f in Directory.GetFiles(d, "informe_*.zip"))
            {
                int n;
                if (int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(8), out n) && n > max) max = n;
            }
            return Path.Combine(d, "informe_" + (max + 1).ToString("000") + ".zip");
        }
    }
}
