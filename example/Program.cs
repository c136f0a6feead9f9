/*
 * Publishes the files of one folder into a catalog folder, then installs the chosen product from
 * the catalog and prints what ended up installed. Publishing writes the packed files, an XML
 * listing named after the repository, and a product file with one name:MD5 line per file.
 */
using System;
using System.IO;
using System.Linq;
using talnoza.FilesManager;

// Publica los archivos de una carpeta en un catálogo y después instala el producto desde el
// catálogo al que apunta TALNOZA_CATALOG_URL.
if (args.Length < 2)
{
    // Fewer than two arguments prints the usage and exits with code 1; repository and product fall
    // back to "demo".
    Console.WriteLine("Uso: example <carpeta a publicar> <carpeta del catálogo> [repositorio] [producto]");
    return 1;
}
string source = args[0], catalog = args[1];
string repo = args.Length > 2 ? args[2] : "demo";
string product = args.Length > 3 ? args[3] : "demo";

Directory.CreateDirectory(catalog);
Tools.PackFiles(source, catalog);
Tools.XMLFilesList(source, Path.Combine(catalog, repo + "_cat.xml"));
// GetFiles is not recursive, so only the top-level files of the source enter the product list.
File.WriteAllLines(Path.Combine(catalog, product + ".txt"),
    Directory.GetFiles(source).Select(f => Path.GetFileName(f) + ":" + Tools.FileMD5(f)));

Tools.Start_InstallOrUpdate(repo, product, (action, fileName, current, max) => Console.WriteLine(action + " " + fileName + " (" + current + "/" + max + ")"));
foreach (InstalledAppInfo app in Tools.InstalledApps(repo))
    Console.WriteLine("Instalado: " + app.Id + " " + app.Installed.ToString("u"));
Console.WriteLine("Última actualización: " + Tools.LastUpdate(repo));
Console.WriteLine("Repositorio: " + Tools.getPathRoot(repo));
return 0;
