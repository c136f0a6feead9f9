/*
 * Keeps per-repository folders under the machine-wide application data directory in step with a
 * remote catalog, and also queues text commands for them. An install or update runs as a
 * file-backed sequence of phases. Start_InstallOrUpdate compares the remote catalog with a
 * snapshot of the local files and writes request.dwn. DownloadRequest fetches one zip per needed
 * file, named by that file's MD5, and renames the request to request.apply. End_InstallOrUpdate
 * verifies and copies the files, then records the result. The request files persist on disk, so
 * Continue can resume a run later, ClearInbox or Abort discard it, and a static phase flag shared
 * by all repositories makes overlapping calls return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Ionic.Zip;

namespace talnoza.FilesManager
{
    
    /// <summary>
    /// Clase para operaciones de manejo de archivos, descargas e instalación de actualizaciones.
    /// </summary>
    public static class Tools
    {

        /// <summary>
        /// Returns the per-repository command queue folder, creating it on first use so PushCommand
        /// and PopCommand can assume it exists.
        /// </summary>
        public static string getPathCommands(string repoId)
        {
            string target = Path.Combine(basePath, repoId, "cmds");
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            return target;
        }

        /// <summary>
        /// Takes the oldest queued command: the .cmd file with the earliest LastWriteTime. It reads
        /// the text and renames the file to .doit so it is not returned again. Returns null when
        /// the queue is empty or any step throws, so a caller cannot tell an empty queue from a
        /// failure.
        /// </summary>
        public static string PopCommand(string repoId)
        {
            DirectoryInfo dir = new DirectoryInfo(getPathCommands(repoId));
            DateTime? updDate = null;
            string fileSelected = "";
            try
            {
                foreach (FileInfo fi in dir.GetFiles("*.cmd"))
                {
                    if (updDate == null)
                    {
                        updDate = fi.LastWriteTime;
                        fileSelected = fi.FullName;
                    }
                    else
                    {
                        // Strict comparison: when two files share a timestamp, the one enumerated
                        // first is kept.
                        if (updDate > fi.LastWriteTime)
                        {
                            updDate = fi.LastWriteTime;
                            fileSelected = fi.FullName;
                        }
                    }
                }
                if(!String.IsNullOrWhiteSpace(fileSelected))
                    if (File.Exists(fileSelected))
                    {
                        string result = File.ReadAllText(fileSelected);
                        // The rename overwrites an existing .doit of the same name, for example
                        // when the same idCmd was pushed and popped twice.
                        File.Move(fileSelected, Path.Combine(getPathCommands(repoId), Path.GetFileNameWithoutExtension(fileSelected) + ".doit"), true); 
                        return result;
                    }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Writes a command as UTF-8 into the queue. A blank idCmd gets a random GUID name;
        /// otherwise an existing file with that id is deleted first, so the new text replaces the
        /// pending one instead of queuing a second copy.
        /// </summary>
        public static void PushCommand(string repoId, string cmd, string idCmd = "")
        {
            string idCommand;
            if (String.IsNullOrWhiteSpace(idCmd))
                idCommand = Guid.NewGuid().ToString("N") + ".cmd";
            else
                idCommand = idCmd + ".cmd";
            string commandFile = Path.Combine(getPathCommands(repoId), idCommand);
            if (File.Exists(commandFile)) File.Delete(commandFile);
            File.WriteAllText(commandFile,cmd,Encoding.UTF8);
        }

        /// <summary>
        /// Returns the newest write time among the .ok records written by setInfoUpdate, or null
        /// when none exist or the folder cannot be read.
        /// </summary>
        public static DateTime? LastUpdate(string repoId)
        {
            DirectoryInfo dir = new DirectoryInfo(getPathInstalled(repoId));
            DateTime? updDate = null;
            try
            {
                foreach (FileInfo fi in dir.GetFiles("*.ok"))
                {
                    if(updDate == null)
                        updDate = fi.LastWriteTime;
                    else
                    {
                        if (updDate < fi.LastWriteTime)
                            updDate = fi.LastWriteTime;
                    }
                }
            }
            catch (Exception)
            {
            }
            return updDate;
        
        }

        /// <summary>
        /// Writes a completion record as a new, uniquely named .ok file in the installed folder;
        /// LastUpdate reads these timestamps back.
        /// </summary>
        private static void setInfoUpdate(string repoId,string text)
        {
            string content = "Registro de actualización de archivos completada**\r\n" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\r\n\r\n" + text;
            File.WriteAllText(Path.Combine(getPathInstalled(repoId), "_" + Guid.NewGuid().ToString("N") + ".ok"), content, Encoding.UTF8);
        }

        /// <summary>
        /// One process-wide flag shared by every repository. Each phase sets it at its start and
        /// resets it to Nothing at its end, and ClearInbox also resets it. The phase methods return
        /// silently while it is not Nothing.
        /// </summary>
        private static PerformeActions _perform = PerformeActions.Nothing;

        /// <summary>
        /// Carpeta base
        /// </summary>
        public static string basePath
        {
            // Every repository folder is built from this path, under the machine-wide application
            // data folder.
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"talnoza\machine\winShell");
            }
        }

        /// <summary>
        /// Indica qué acción se está realizando.
        /// </summary>
        public static PerformeActions Perform 
        {
            get
            {
                return _perform;
            }
        }

        /// <summary>
        /// Retorna un objeto InstalledAppInfo por un id determinado.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="apps"></param>
        /// <returns></returns>
        public static InstalledAppInfo getInstalledAppInfoById(string id, InstalledAppInfo[] apps)
        {
            // Matching trims and lowercases both ids, so " Abc" matches "abc"; a null array or no
            // match gives null.
            if (apps == null) return null;
            foreach (InstalledAppInfo app in apps)
            {
                if (id.Trim().ToLower() == app.Id.Trim().ToLower())
                    return app;
            }
            return null;
        }

        /// <summary>
        /// Obtiene las DAP del árbol de dependencias en inversa.
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public static string[] getDAP(string productId)
        {
            // Downloads the product's .txt list from the catalog and resolves dependency lines
            // recursively; a line with '@' and no '.' names another product, any other line is a
            // file name. Example: for lines "a.dll", "@core", "b.dll", the "@core" line is removed
            // and core's list (say "c.dll") is appended, giving a, b, c. The whole list is then
            // reversed to c, b, a, so dependency files come before the product's own.
            WebClient wc = new WebClient();
            string tempFileName = Path.GetTempFileName();
            wc.DownloadFile(URL_Catalog + productId + ".txt", tempFileName);
            List<string> lines = new List<string>();
            lines.AddRange(File.ReadAllLines(tempFileName));
            File.Delete(tempFileName);
            List<string> deps = new List<string>();
            // Walking backwards keeps the indexes valid while RemoveAt drops dependency lines; it
            // also collects the dependencies in reverse file order.
            for(int i = lines.Count() - 1; i>=0;i--)
            {
                if (lines[i].Contains('@') && !lines[i].Contains('.'))
                {
                    deps.Add(lines[i].Replace("@", ""));
                    lines.RemoveAt(i);
                }
            }
            foreach (string dep in deps)
                lines.AddRange(getDAP(dep));
            // Only lists that had dependencies are reversed; a leaf list keeps its file order.
            if (deps.Count > 0)
                lines.Reverse();
            return lines.ToArray();                     
        }

        /// <summary>
        /// Lista los archivos que deberían estar actualizados en el repositorio.
        /// </summary>
        /// <param name="repoId"></param>
        /// <returns></returns>
        public static UpdateRequirement ListForUpdate(string repoId)
        {
            // Unions the file lists of every installed product, dependencies included; with no
            // .app markers the requirement stays empty.
            InstalledAppInfo[] apps = InstalledApps(repoId);
            UpdateRequirement result = new UpdateRequirement();
            if (apps == null) return result;
            string[] dap;
            foreach (InstalledAppInfo app in apps)
            {
                dap = getDAP(app.Id);
                if (dap != null)
                    foreach (string fileName in dap)
                        result.AddFile(fileName);
            }
            return result;
        }
       
        /// <summary>
        /// Indica si quedó pendiente una solicitud de actualización o simple descarga.
        /// </summary>
        /// <returns></returns>
        public static Pending ThereAreAnyPending(string repoID)
        {
            // The state comes from the inbox files alone; request.apply is checked first, so it
            // wins when both files exist.
            if (File.Exists(getRequestApplyFileName(repoID))) return Pending.Apply;
            if (File.Exists(getRequestDownloadFileName(repoID))) return Pending.Download;
            return Pending.Nothing;
        }
        /// <summary>
        /// Resumes an interrupted run from whichever request file is on disk; with no request it
        /// does nothing.
        /// </summary>
        public static void Continue(string repoId, fileProcess statusDelegate = null)
        {
            switch (ThereAreAnyPending(repoId))
            {
                case Pending.Nothing:
                    break;
                case Pending.Download:
                    DownloadRequest(repoId, statusDelegate);
                    break;
                case Pending.Apply:
                    End_InstallOrUpdate(repoId, statusDelegate);
                    break;
            }
        }

        /// <summary>
        /// Only deletes the product's .app marker; its files stay in place, but the product no
        /// longer contributes to ListForUpdate.
        /// </summary>
        public static void UnInstall(string repoId, string id)
        {
            if (File.Exists(Path.Combine(getPathInstalled(repoId), id + ".app"))) File.Delete(Path.Combine(getPathInstalled(repoId), id + ".app"));
        }

        /// <summary>
        /// First phase. It throws while a request file exists and returns silently while another
        /// phase is marked running. It downloads the repository catalog, snapshots the local root
        /// folder, and builds the requirement from installed products plus productId's list. It
        /// then narrows that requirement with filesRequest, saves it as request.dwn and goes
        /// straight on to DownloadRequest. Every failure passes through Abort, which logs, clears
        /// the inbox and rethrows.
        /// </summary>
        public static void Start_InstallOrUpdate(string repoId,string productId = "", fileProcess delegateStatus = null)
        {
            if (ThereAreAnyPending(repoId) != Pending.Nothing) 
                throw new Exception("Existe una solicitud de instalación o actualización en proceso. Espere a que se concluya y vuelva a intentarlo");
            if (Perform != PerformeActions.Nothing) return; //Ya se está realizando una solicitud
           /*Registra la solicitud de descarga*/
            _perform = PerformeActions.Preparing;
            WebClient wc = new WebClient();
            /**Obtenemos el archivo remoto.*/
            string tempMaster = Path.GetTempFileName();
            /**Obtenemos el archivo de archivos actual*/
            string tempLocal = Path.GetTempFileName();
            /**DAP Preliminar, si así se solicitó*/
            string[] dap = null;
            /**Lista solicitada*/
            UpdateRequirement append = null;

            try
            {
                /**Preparación de archivos*/
                //contrastación
                if(!String.IsNullOrWhiteSpace(productId))
                    dap = getDAP(productId);
                // The downloaded catalog is the master list that filesRequest and the later
                // download phase both read.
                wc.DownloadFile(URL_Catalog + repoId + "_cat.xml", tempMaster);
                // The snapshot lists only top-level files of the root folder, so it lines up with
                // the catalog by file name.
                XMLFilesList(getPathRoot(repoId), tempLocal);
                append = ListForUpdate(repoId);
                if (!String.IsNullOrWhiteSpace(productId) && dap != null )
                    append.AddLines(dap);
            }
            catch (Exception ex)
            {
                Abort(repoId, ex);
            }
            try
            {
                // Abort rethrows, so this line is never reached with a null append after a failed
                // preparation.
                filesRequest(tempMaster, tempLocal, append); // carga en append lo que realmente se solicitará.
            }
            catch (Exception ex)
            {
                Abort(repoId, ex);
            }
            File.Delete(tempLocal);
            /* Confirma que lo requerido sea igual o mayor a lo actual y genera la solicitud de descarga*/
            if (!File.Exists(getRequestDownloadFileName(repoId)))
            {
                try
                {
                    // The catalog is kept in the inbox as _master.cat. DownloadRequest takes the
                    // download base URL from it, and End_InstallOrUpdate archives it once the
                    // files are applied.
                    File.Copy(tempMaster, getNewMasterFileName(repoId),true);
                    append.SaveAs(getRequestDownloadFileName(repoId));
                    // Must be reset before the call, because DownloadRequest returns without doing
                    // anything while the flag is not Nothing.
                    _perform = PerformeActions.Nothing;
                    DownloadRequest(repoId, delegateStatus);
                    // The product's .app marker is written only after the download and apply calls
                    // returned without throwing, so a failed install leaves no marker.
                    if (!String.IsNullOrWhiteSpace(productId) && dap != null)
                        File.WriteAllLines(Path.Combine(getPathInstalled(repoId), productId + ".app"), dap,Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Abort(repoId, ex);
                }
            }
            else
            {
                ClearInbox(repoId);
            }
            File.Delete(tempMaster);
        }

        /// <summary>
        /// Compares the master catalog with the local snapshot and keeps only the required names
        /// marked different or new, meaning in the catalog with another MD5 or missing locally. Any
        /// other required name must appear in at least one of the two lists, or it throws; such
        /// names are dropped. Each kept name is re-added with the catalog's MD5, which becomes the
        /// zip name to download. Names match case-insensitively.
        /// </summary>
        public static void filesRequest(string masterFile, string localFile, UpdateRequirement requirement)
        {
            string tmfile = Path.GetTempFileName();
            HashSet<string> hash = new HashSet<string>();
            List<string> removeOnly = new List<string>();
            Compare(masterFile, localFile, tmfile);
            filescomparation comp = filescomparation.LoadFromFile(tmfile);
            File.Delete(tmfile);
            foreach (t_file_compare file in comp.file)
                if (file.status == e_file.different || file.status == e_file.@new)
                    if (!hash.Contains(file.name.ToLower()))
                        hash.Add(file.name.ToLower());
            foreach (FileRequired file in requirement.requiredFiles)
                if (!hash.Contains(file.Name.ToLower()))
                {
                    // Both lists are reloaded for each dropped name; they serve only the existence
                    // check.
                    files f = files.LoadFromFile(masterFile);
                    files r = files.LoadFromFile(localFile);
                    if (f.getFileByName(file.Name) == null && r.getFileByName(file.Name) == null) throw new Exception("Un archivo [" + file.Name + "] requerido por un producto no se encuentra en el repositorio principal. Por favor contacte a Talnoza a la brevedad. www.talnoza.example");
                    removeOnly.Add(file.Name);
                }
            foreach (string fileName in removeOnly)
                requirement.RemoveFile(fileName);
            // Compare gives status different or new only to names present in the master list, so
            // getFileByName does not return null here.
            files master = files.LoadFromFile(masterFile);
            foreach (FileRequired file in requirement.requiredFiles)
                requirement.AddFile(file.Name, master.getFileByName(file.Name).md5);
        }
        /// <summary>
        /// Resets the phase flag only; request files stay on disk, so the pending state reported by
        /// ThereAreAnyPending is unchanged.
        /// </summary>
        public static void setNoAction()
        {
            _perform = PerformeActions.Nothing;  
        }

        /// <summary>
        /// Descarga lo requerido en la solicitud previa
        /// </summary>
        /// <param name="repoId"></param>
        /// <param name="delegateStatus"></param>
        public static void DownloadRequest(string repoId,  fileProcess delegateStatus = null)
        {
            // Requires request.dwn; without it, this throws before the phase flag is touched. A
            // zip already in the inbox is reused only when it unpacks to a file whose MD5 matches
            // its name. Broken or mismatched zips are deleted and queued again. The set holds
            // MD5s, so two names with identical content share one download.
            if (ThereAreAnyPending(repoId) != Pending.Download)
                throw new Exception("No existe una solicitud de descarga actualmente");
            try
            {
                // A return here leaves the method at once, skipping the apply call at the end.
                if (Perform != PerformeActions.Nothing) return; //Ya se está realizando una solicitud
                _perform = PerformeActions.Downloading;
                UpdateRequirement update = UpdateRequirement.LoadFromFile(getRequestDownloadFileName(repoId));
                HashSet<string> toDownload = new HashSet<string>();
                foreach (FileRequired file in update.requiredFiles)
                {
                    // Zips are named by the MD5 of their single file, as PackFiles produces them.
                    if (!File.Exists(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip")))
                        toDownload.Add(file.MD5);
                    else
                    {
                        try
                        {
                            string folder = UnZIP(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip"));
                            if (FileMD5(CombineInside(folder, file.Name)).Trim().ToLower() != file.MD5.Trim().ToLower())
                            {
                                File.Delete(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip"));
                                toDownload.Add(file.MD5);
                            }
                            Directory.Delete(folder, true);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                File.Delete(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip"));
                            }
                            catch (Exception)
                            {
                            }
                            toDownload.Add(file.MD5);
                        }
                    }
                }
                // Everything was already cached, so the request is promoted to request.apply and
                // applied right away.
                if (toDownload.Count < 1)
                {
                    //Si no hay elementos para descargar, cambio Inmediato al estado  de apply
                    File.Move(getRequestDownloadFileName(repoId), getRequestApplyFileName(repoId));
                    _perform = PerformeActions.Nothing;
                    End_InstallOrUpdate(repoId, delegateStatus);
                    return;
                }
                //Ubicación del repositorio
                string url = "";
                // The catalog saved by Start_InstallOrUpdate may carry its own repository URL;
                // when it is absent or blank, the default catalog base is used.
                if(File.Exists(getNewMasterFileName(repoId)))
                    url = files.LoadFromFile(getNewMasterFileName(repoId)).url;
                if (String.IsNullOrWhiteSpace(url)) url = URL_Catalog;
                WebClient wc = new WebClient();
                int cnt = 0;
                foreach (string md5 in toDownload)
                {
                    // Each file is fetched as base + md5 + ".zip", so the base has to end with a
                    // separator.
                    wc.DownloadFile(url + md5 + ".zip", Path.Combine(getPathInbox(repoId), md5 + ".zip"));
                    cnt++;
                    // Progress reports the count done and the total, for example 3 of 7;
                    // getRequiredByMD5 maps the hash back to a file name for display.
                    if (delegateStatus != null)
                        delegateStatus("Descargando", update.getRequiredByMD5(md5).Name, cnt, toDownload.Count);
                }
                // Renaming request.dwn to request.apply marks the download phase as finished on
                // disk, so a later Continue goes on to apply.
                File.Move(getRequestDownloadFileName(repoId), getRequestApplyFileName(repoId));
                _perform = PerformeActions.Nothing;
            }
            catch (Exception ex)
            {
                Abort(repoId, ex);
            }
            // Reached only after a successful download, since Abort rethrows and the early returns
            // leave the method.
            End_InstallOrUpdate(repoId, delegateStatus);
        }

        /// <summary>
        /// Writes the message and stack trace to a new .err file in the error folder, discards the
        /// request files and phase flag through ClearInbox, and rethrows, so callers never continue
        /// past it.
        /// </summary>
        public static void Abort(string repoId, Exception ex)
        {
            File.WriteAllText(Path.Combine(getPathError(repoId), Guid.NewGuid().ToString("N") + ".err"), ex.Message + "\r\n\r\n" + ex.StackTrace, Encoding.UTF8);
            ClearInbox(repoId);
            throw (ex);
        }

        /// <summary>
        /// Cancels any pending run by removing the stop flag and both request files and resetting
        /// the phase flag. Downloaded zips and _master.cat stay in the inbox, and DownloadRequest
        /// can reuse the zips after checking them.
        /// </summary>
        public static void ClearInbox(string repoId)
        {
            if (ShouldStopWinShell(repoId)) DeleteStopWinShellMark(repoId);
            if (File.Exists(getRequestDownloadFileName(repoId))) File.Delete(getRequestDownloadFileName(repoId));
            if (File.Exists(getRequestApplyFileName(repoId))) File.Delete(getRequestApplyFileName(repoId));
            _perform = PerformeActions.Nothing;
        }
        /// <summary>
        /// Final phase. It requires request.apply and returns silently while another phase runs.
        /// For each required file it unpacks the zip into a temporary folder, checks the MD5 of the
        /// unpacked file and copies it into the root folder. A missing zip or a bad signature
        /// clears the request and throws. When copies keep failing it stops and leaves already
        /// copied files in place. Otherwise it updates the library list, archives the catalog,
        /// writes a .ok record and clears the inbox.
        /// </summary>
        public static void End_InstallOrUpdate(string repoId,fileProcess delegateStatus = null)
        {
            if (ThereAreAnyPending(repoId) != Pending.Apply)
                throw new Exception("No se ha completado la solicitud de descarga o no hay un proceso de actualización iniciado");
            if (Perform != PerformeActions.Nothing) return; //Ya se está realizando una solicitud
            _perform = PerformeActions.Appling;
            UpdateRequirement update = UpdateRequirement.LoadFromFile(getRequestApplyFileName(repoId));
            List<string> localFiles = new List<string>();
            int cnt = 0;
            int tot = update.requiredFiles.Count();
            bool accessError = false;
            foreach (FileRequired file in update.requiredFiles)
            {
                if (!File.Exists(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip")))
                {
                    ClearInbox(repoId);
                    throw( new Exception("Falta el archivo: " + file.Name + " [" + file.MD5 + "]"));
                }
                string folder = "";
                try
                {
                    folder = UnZIP(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip"));
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (File.Exists(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip")))
                            File.Delete(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip"));
                    }
                    catch (Exception)
                    {
                    }
                    // Abort throws, so the loop never goes on with an empty folder.
                    Abort(repoId, ex);
                }
                cnt++;
                string source = "";
                string target = "";
                try
                {
                    // CombineInside throws when a name such as "..\x.dll" would resolve outside
                    // the temporary folder or the root folder, and Abort turns that into a logged
                    // failure.
                    source = CombineInside(folder, file.Name);
                    target = CombineInside(getPathRoot(repoId), file.Name);
                }
                catch (Exception ex)
                {
                    Abort(repoId, ex);
                }
                // The zip is deleted along with the request, so the next run downloads it again
                // instead of reusing the bad copy.
                if (!File.Exists(source) || FileMD5(source).Trim().ToLower() != file.MD5.Trim().ToLower())
                {
                    File.Delete(Path.Combine(getPathInbox(repoId), file.MD5 + ".zip"));
                    ClearInbox(repoId);
                    throw (new Exception("El archivo " + file.Name + " Tiene una firma no válida."));
                }
                // Copy retry with up to four attempts. Trace: after failed attempts, failures
                // becomes 1, 2 and 3 and the loop repeats; a fourth failure makes it 4 and ends
                // the loop. Each failure waits ten seconds, so a locked file costs up to about 40
                // seconds. A success resets the counter to 0 and leaves the loop.
                int failures = 0;
                do
                {
                    try
                    {
                        File.Copy(source, target, true);
                        if (delegateStatus != null)
                            delegateStatus("Instalando", file.Name, cnt, tot);
                        failures = 0;
                    }
                    catch (Exception)
                    {
                        failures++;
                        // The flag is a file in the root folder whose existence ShouldStopWinShell
                        // reports; it is written once with a reason text and removed by
                        // ClearInbox.
                        if (!ShouldStopWinShell(repoId)) StopWinShell(repoId, "Actualización de componentes");
                        System.Threading.Thread.Sleep(10000);
                    }
                } while (failures > 0 && failures < 4);
                // The temporary folder is removed whether or not the copy succeeded.
                Directory.Delete(folder, true);
                // After four failed attempts the remaining files are skipped.
                if (failures > 0)
                {
                    accessError = true;
                    break;
                }
            }
            _perform = PerformeActions.Nothing;
            // On this path the method itself does not clear the request, so request.apply and the
            // stop flag stay on disk for a later Continue.
            if (accessError)
            {
                //Reintentar más tarde hasta que todo se haga de forma exitosa.
                throw (new Exception("No se pudo completar el proceso, puede que deba cerrar todas las aplicaciones o reiniciar el equipo.\r\n\r\nSe intentará continuar la próxima vez que inicie Talnoza Windows Agent"));
            }
            else
            {
                // Library registration failures are collected rather than thrown, so the already
                // copied files are still recorded as installed; the message is thrown at the end.
                string libsMsg = string.Empty;
                try
                {
                    ManageLibs(repoId, update);
                }
                catch (Exception ex)
                {
                    libsMsg = ex.Message;
                }
                // The catalog is archived in the installed folder as a .cat file named by local
                // time in yyyyMMddTHHmmss form.
                File.Copy(getNewMasterFileName(repoId),Path.Combine(getPathInstalled(repoId),DateTime.Now.ToString("yyyyMMddTHHmmss")) + ".cat",true);
                setInfoUpdate(repoId,"Actualización de archivos completada.\r\n\r\n" + libsMsg);
                // Clearing before the throw below means a registration error does not leave the
                // run pending.
                ClearInbox(repoId);
                if (!String.IsNullOrWhiteSpace(libsMsg))
                    throw (new Exception("La actualización de archivos se completó, sin embargo hubo un problema con el registro de módulos de winShell.\r\n\r\n" +  libsMsg));
            }
        }


        /// <summary>
        /// Revisa las listas de librerías para enlistar o remover.
        /// </summary>
        /// <param name="repoId"></param>
        /// <param name="update"></param>
        private static void ManageLibs (string repoId, UpdateRequirement update)
        {
            // Rewrites the saved library list from the update's registerFiles and unregisterFiles;
            // with neither, it returns without loading the list. Entries are keyed by lowercase
            // file name, so a registered name replaces the old entry's path and an unregistered
            // one is dropped. Example: list "C:\x\a.dll", "C:\x\b.dll" with register "a.dll" and
            // unregister "b.dll" gives only rootFolder\a.dll. New entries come first, kept ones
            // after.
            List<string> reg = new List<string>();
            List<string> unReg = new List<string>();
            Libraries libs = null;
            if(update.registerFiles != null)
                reg.AddRange(update.registerFiles);
            if (update.unregisterFiles != null)
                unReg.AddRange(update.unregisterFiles);
            if(reg.Count > 0 || unReg.Count > 0)
            {
                libs = new Libraries();
                libs.Load();
            }
            else
                return;
            Dictionary<string, string> d = new Dictionary<string, string>();
            
            foreach( string s in libs)
            {
                // When two entries share a file name, only the first one is kept.
                if (!d.ContainsKey(Path.GetFileName(s).ToLower())) d.Add(Path.GetFileName(s).ToLower(), s);
            }
            libs.Clear();
            foreach (string s in reg)
            {
                // Register names are resolved relative to the repository root folder.
                libs.Add(Path.Combine(getPathRoot(repoId), s));
            }
            HashSet<string> hs = new HashSet<string>();
            foreach(KeyValuePair<string,string> kv in d)
            {
                foreach(string s in reg)
                {
                    // The key is only a file name, so a register or unregister entry matches only
                    // when it is a bare name, in any letter case.
                    if (s.ToLower() == kv.Key) if (!hs.Contains(kv.Key)) hs.Add(kv.Key);
                }
                foreach (string s in unReg)
                {
                    if (s.ToLower() == kv.Key) if (!hs.Contains(kv.Key)) hs.Add(kv.Key);
                }
            }

            foreach (string s in hs)
            {
                if (d.ContainsKey(s)) d.Remove(s);
            }
            // Untouched old entries are appended after the new ones and keep their original paths.
            foreach (KeyValuePair<string, string> kv in d)
            {
                 libs.Add(kv.Value);
             }
            libs.Save();
        }

        /// <summary>
        /// Writes the stop flag file with a timestamped reason, overwriting any existing flag.
        /// </summary>
        public static void StopWinShell(string repoId, string text)
        {
            string content = "Solicitud de detención**\r\n" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\r\n\r\n" + text;
            File.WriteAllText(getStopWinShellFlagFileName(repoId), content, Encoding.UTF8);
        }

        public static void DeleteStopWinShellMark(string repoId)
        {
            if (File.Exists(getStopWinShellFlagFileName(repoId))) File.Delete(getStopWinShellFlagFileName(repoId));
        }

        public static bool ShouldStopWinShell(string repoId)
        {
            return File.Exists(getStopWinShellFlagFileName(repoId));
        }

        /// <summary>
        /// The flag lives in the repository root, next to the installed files.
        /// </summary>
        public static string getStopWinShellFlagFileName(string repoId)
        {
            return Path.Combine(getPathRoot(repoId), "_winShell.stop");
        }


        /// <summary>
        /// Obtiene la ruta para el archivo principal.
        /// </summary>
        /// <returns></returns>
        public static string getNewMasterFileName(string repoId)
        {
            // The catalog copy that carries the download URL from the preparation phase to the
            // download phase and is archived by the apply phase.
            return Path.Combine(getPathInbox(repoId), "_master.cat");
        }
        
        /// <summary>
        /// Obtiene la ruta para una solicitud de actualización.
        /// </summary>
        /// <returns></returns>
        public static string getRequestApplyFileName(string repoId)
        {
            // Its presence means all zips are downloaded and only the copy phase remains.
            return Path.Combine(getPathInbox(repoId), "request.apply");
        }

        /// <summary>
        /// Obtiene la ruta para una solicitud de descarga.
        /// </summary>
        /// <returns></returns>
        public static string getRequestDownloadFileName(string repoId)
        {
            // Its presence means the requirement is saved but the download phase has not finished.
            return Path.Combine(getPathInbox(repoId), "request.dwn");
        }


        /// <summary>
        /// Obtiene ruta de productos instalados
        /// </summary>
        /// <returns></returns>
        public static string getPathInstalled (string repoId)
        {
            // Holds the .app markers, .ok records and archived .cat catalogs; created on first use
            // like the other path getters.
            string result = Path.Combine(basePath, repoId, "installed");
            if (!Directory.Exists(result)) Directory.CreateDirectory(result);
            return result;
        }

        /// <summary>
        /// Obtiene ruta de descarga
        /// </summary>
        /// <returns></returns>
        public static string getPathInbox(string repoId)
        {
            // Holds the MD5-named zips, both request files and _master.cat.
            string target = Path.Combine(basePath, repoId, "inbox");
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            return target;
        }
        /// <summary>
        /// Obtiene ruta de respaldo
        /// </summary>
        /// <returns></returns>
        public static string getPathBackup(string repoId)
        {
            string target = Path.Combine(basePath, repoId, "bkup");
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            return target;
        }
        /// <summary>
        /// Obtiene ruta de errores
        /// </summary>
        /// <returns></returns>
        public static string getPathError(string repoId)
        {
            // Abort writes one .err file here per failure.
            string target = Path.Combine(basePath, repoId, "error");
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            return target;
        }

        /// <summary>
        /// Obtiene ruta de archivos
        /// </summary>
        /// <returns></returns>
        public static string getPathRoot(string repoId)
        {
            // The root both receives the installed files and contains the cmds, inbox, installed
            // and error folders.
            string target = Path.Combine(basePath, repoId);
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            return target;
        }

        /// <summary>
        /// Obtiene una lista de programas instalados.
        /// </summary>
        /// <returns></returns>
        public static InstalledAppInfo[] InstalledApps(string repoId)
        {
            /*Ruta a revisión*/
            string secPath = getPathInstalled(repoId);
            /*Lista resultado*/
            List<InstalledAppInfo> result = new List<InstalledAppInfo>();
            /*verificación de existencia de carpeta*/
            if (!Directory.Exists(secPath)) return null;
            //Lista de archivos segun el filtro "*.app"
            foreach (string fileName in Directory.GetFiles(secPath, "*.app"))
            {
                // Each .app file name is the product id, and its UTC creation time serves as the
                // install time; with none found, the method returns null rather than an empty
                // array.
                InstalledAppInfo iai = new InstalledAppInfo();
                FileInfo fi = new FileInfo(fileName);
                iai.Id = Path.GetFileNameWithoutExtension(fileName);
                iai.Installed = fi.CreationTimeUtc;
                result.Add(iai);
            }
            if (result.Count < 1)
                return null;
            return result.ToArray();
        }

        /// <summary>
        /// URL predeterminada de actualización
        /// (la variable de entorno TALNOZA_CATALOG_URL la reemplaza)
        /// </summary>
        public static string URL_Catalog
        {
            get 
            {
                // An environment variable, when set, replaces the default base; callers append
                // file names directly, so the value should end with a slash.
                return Environment.GetEnvironmentVariable("TALNOZA_CATALOG_URL") ?? "https://win.talnoza.example/catalog/";
            }
        }

        /// <summary>
        /// Obtiene una lista de programas disponibles en el catálogo
        /// </summary>
        /// <returns></returns>
        public static applications AvailableApps(string repoId)
        {
            // Any failure, network errors included, yields null instead of an exception.
            try
            {
                string temp = Path.GetTempFileName();
                WebClient wc = new WebClient();
                wc.DownloadFile(URL_Catalog + repoId + "_apps.xml", temp);
                applications result = applications.LoadFromFile(temp);
                File.Delete(temp);
                return result;
            }
            catch(Exception )
            {
                return null;
            }
        }
        
        /// <summary>
        /// Genera un xml con la lista de archivos de una carpeta especificada
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="targetFile"></param>
        public static void XMLFilesList(string sourcePath, string targetFile, string id="", string rem = "")
        {
            // Lists only top-level files, without recursion, with UTC times in
            // yyyy-MM-ddTHH:mm:ssZ form and each file's MD5; a blank id gets a random GUID.
            files result = new files();
            DirectoryInfo dir = new DirectoryInfo(sourcePath);
            foreach (FileInfo fi in dir.GetFiles())
            {
                t_file file = new t_file();
                file.name = fi.Name;
                file.size = (ulong)fi.Length;
                file.creation = fi.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                file.modified = fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                file.accessed = fi.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                file.md5 = FileMD5(fi.FullName);
                result.file.Add(file);
            }
            if (String.IsNullOrWhiteSpace(id))
                id = Guid.NewGuid().ToString("N");
            result.id = id;
            result.rem = rem;
            result.generated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            result.SaveToFile(targetFile);
        }

        /// <summary>
        /// Genera un xml con la lista de archivos especificados
        /// </summary>
        /// <param name="files"></param>
        /// <param name="targetFile"></param>
        public static void XMLFilesList(string[] fileNames, string targetFile, string id = "", string rem = "")
        {
            // Same record as the folder overload but for explicit paths; only the name part is
            // stored, so two paths with the same name give two entries with that name.
            files result = new files();
            foreach (string fileName in fileNames)
            {
                t_file file = new t_file();
                FileInfo fi = new FileInfo(fileName);
                file.name = fi.Name;
                file.size = (ulong)fi.Length;
                file.creation = fi.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                file.modified = fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                file.accessed = fi.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                file.md5 = FileMD5(fileName);
                result.file.Add(file);
            }
            if (String.IsNullOrWhiteSpace(id))
                id = Guid.NewGuid().ToString("N");
            result.id = id;
            result.rem = rem;
            result.generated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            result.SaveToFile(targetFile);
        }

        /// <summary>
        /// Genera un archivo con la lista de archivos de una carpeta especificada
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="targetFile"></param>
        public static void FileNamesList(string sourcePath, string targetFile)
        {
            
            // Writes the top-level file names one per line as UTF-8.
            DirectoryInfo dir = new DirectoryInfo(sourcePath);
            StringBuilder sb = new StringBuilder();
            foreach (FileInfo fi in dir.GetFiles())
                sb.AppendLine(fi.Name);
            File.WriteAllText(targetFile, sb.ToString(),Encoding.UTF8);
        }

        /// <summary>
        /// Genera un archivo con la lista de archivos especificados
        /// </summary>
        /// <param name="files"></param>
        /// <param name="targetFile"></param>
        public static void FileNamesList(string[] files, string targetFile)
        {
            // Strips directories, keeping one file name per line.
            StringBuilder sb = new StringBuilder();
            foreach (string fileName in files)
                sb.AppendLine(Path.GetFileName(fileName));
            File.WriteAllText(targetFile, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Hashes the whole file read into memory and returns 32 uppercase hex digits; callers trim
        /// and lowercase before comparing.
        /// </summary>
        public static string FileMD5(string filename)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(File.ReadAllBytes(filename));
                return string.Concat(hash.Select(x => x.ToString("X2")));
            }
        }

        /// <summary>
        /// Genera un archivo xml de comparativa entre un archivo maestro y otro réplica.
        /// </summary>
        /// <param name="masterFile"></param>
        /// <param name="replicaFile"></param>
        /// <param name="outputFile"></param>
        /// <param name="excludeCreation"></param>
        /// <param name="excludeAccessed"></param>
        /// <param name="excludeSize"></param>
        /// <param name="excludeModified"></param>
        /// <param name="excludeMD5"></param>
        /// <param name="id"></param>
        public static void Compare
            (string masterFile, string replicaFile, string outputFile, 
            bool excludeCreation = true,bool excludeAccessed = true,bool excludeSize = false,bool excludeModified = false,bool excludeMD5 = false,
            string id = "")
        {
            // Records, for each replica file, how the master entry compares, then adds master-only
            // files. The direction is master relative to replica: a master size of 200 against 100
            // gives major, and a later master time gives newer. Status depends on MD5 alone, even
            // when excludeMD5 is set: equal, different, erased for replica-only names, new for
            // master-only names. Excluded fields stay unknow.
            files master = files.LoadFromFile(masterFile);
            files replica = files.LoadFromFile(replicaFile);
            filescomparation result = new filescomparation();

            foreach (t_file file in replica.file)
            {
                t_file chk = master.getFileByName(file.name);
                t_file_compare fco = new t_file_compare();
                fco.name = file.name;
                fco.accessed = e_datetime.unknow;
                fco.creation = e_datetime.unknow;
                fco.modified = e_datetime.unknow;
                fco.md5 = e_md5.unknow;
                fco.size = e_size.unknow;
                // Erased is the default and is kept when the master has no file of this name.
                fco.status = e_file.erased;
                if (chk != null)
                {
                    if (!excludeAccessed)
                        if (chk.getAccessed() > file.getAccessed()) fco.accessed = e_datetime.newer;
                        else if (chk.getAccessed() < file.getAccessed()) fco.accessed = e_datetime.older;
                        else fco.accessed = e_datetime.equal;
                    if (!excludeCreation)
                        if (chk.getCreation() > file.getCreation()) fco.creation = e_datetime.newer;
                        else if (chk.getCreation() < file.getCreation()) fco.creation = e_datetime.older;
                        else fco.creation = e_datetime.equal;
                    if (!excludeModified)
                        if (chk.getModified() > file.getModified()) fco.modified = e_datetime.newer;
                        else if (chk.getModified() < file.getModified()) fco.modified = e_datetime.older;
                        else fco.modified = e_datetime.equal;
                    if (!excludeSize)
                        if (chk.size > file.size) fco.size = e_size.major;
                        else if (chk.size < file.size) fco.size = e_size.minor;
                        else fco.size = e_size.equal;
                    if (!excludeMD5)
                        if (chk.md5.ToLower().Trim() == file.md5.ToLower().Trim())
                            fco.md5 = e_md5.equal;
                        else
                            fco.md5 = e_md5.different;
                    if (chk.md5.ToLower().Trim() == file.md5.ToLower().Trim())
                        fco.status = e_file.equal;
                    else
                        fco.status = e_file.different;
                }
                result.file.Add(fco);
            }
            // Master-only files get status new, and every included field is reported as though the
            // master value were larger.
            foreach (t_file file in master.file)
            {
                if (replica.getFileByName(file.name) == null)
                {
                    t_file_compare fco = new t_file_compare();
                    fco.name = file.name;
                    fco.accessed = e_datetime.unknow;
                    fco.creation = e_datetime.unknow;
                    fco.modified = e_datetime.unknow;
                    fco.md5 = e_md5.unknow;
                    fco.size = e_size.unknow;
                    fco.status = e_file.@new;
                    if (!excludeAccessed) fco.accessed = e_datetime.newer;
                    if (!excludeCreation) fco.creation = e_datetime.newer;
                    if (!excludeModified) fco.modified = e_datetime.newer;
                    if (!excludeSize) fco.size = e_size.major;
                    if (!excludeMD5) fco.md5 = e_md5.different;
                    result.file.Add(fco);
                }
            }
            if (String.IsNullOrWhiteSpace(id))
                id = Guid.NewGuid().ToString("N");
            result.id = id;
            result.timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // The ids of both input lists are copied so the result can be traced back to them.
            result.id_master = master.id;
            result.id_replica = replica.id;
            result.SaveToFile(outputFile);
        }

        /// <summary>
        /// Empaqueta un grupo de archivos en un archivo ZIP con el mismo nombre que su contenido.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="targetPath"></param>
        public static void PackFiles (string sourcePath, string targetPath,fileProcess eventDelegate = null)
        {
            // Packs each top-level file of the folder separately.
            string[] files = Directory.GetFiles(sourcePath);
            PackFiles(files, targetPath,eventDelegate);
        }

        /// <summary>
        /// Empaqueta un grupo de archivos en un archivo ZIP con el mismo nombre que su contenido.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="targetPath"></param>
        public static void PackFiles(string[] files, string targetPath, fileProcess eventDelegate = null)
        {
            int total = 0;
            int actual = 0;
            total = files.Count();
            foreach (string fileName in files)
            {
                // Each zip is named by the MD5 of its one file, the name DownloadRequest and
                // End_InstallOrUpdate look up in the inbox; identical files produce the same zip
                // name.
                string zipName = FileMD5(fileName) + ".zip";
                ZIP(new string[]{fileName}, Path.Combine(targetPath, zipName));
                actual++;
                if (eventDelegate != null)
                    eventDelegate("Empaquetando",Path.GetFileName(fileName),actual, total);
            }
        }

        /// <summary>
        /// Empaqueta los archivos dentro de una carpeta indicada en un archivo ZIP indicado.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="zipFile"></param>
        public static void ZIP(string sourcePath, string zipFile)
        {
            string[] files = Directory.GetFiles(sourcePath);
            ZIP(files, zipFile);
        }

        /// <summary>
        /// Empaqueta los archivos de un arreglo de string en el archivo ZIP indicado.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="zipFile"></param>
        public static void ZIP(string[] files, string zipFile)
        {
            ZipFile zip = new ZipFile();
            // The empty directory path puts every file at the archive root, so unpacking yields
            // folder\name, as End_InstallOrUpdate expects.
            zip.AddFiles(files, "");
            zip.Save(zipFile);
            zip.Dispose();
        }

        /// <summary>
        /// Descomprime todo el contenido de un archivo ZIP en una carpeta indicada.
        /// </summary>
        /// <param name="zipFile"></param>
        /// <param name="folder"></param>
        public static void UnZIP(string zipFile, string folder)
        {
            using ZipFile zip = ZipFile.Read(zipFile);
            // Each entry name is checked with CombineInside before extraction. A name leading
            // outside the folder throws InvalidOperationException and stops extraction, while
            // entries extracted before it remain.
            foreach (ZipEntry e in zip)
            {
                CombineInside(folder, e.FileName);
                e.Extract(folder, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        /// <summary>
        /// Combina una carpeta con un nombre relativo y verifica que el resultado quede dentro de la carpeta.
        /// </summary>
        private static string CombineInside(string baseFolder, string name)
        {
            // Both paths are fully resolved, so ".." segments are applied before the check. The
            // prefix gets a trailing separator: for root C:\tmp\a, the path C:\tmp\ab\x is
            // rejected while C:\tmp\a\x passes. The comparison ignores case.
            string root = Path.GetFullPath(baseFolder);
            string full = Path.GetFullPath(Path.Combine(root, name));
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La ruta [" + name + "] queda fuera de la carpeta " + root);
            return full;
        }

        /// <summary>
        /// Descomprime todo el contenido de un archivo ZIP en una carpeta aleatoria que retorna la función.
        /// </summary>
        /// <param name="zipFile"></param>
        public static string UnZIP(string zipFile)
        {
            // Extracts into a new GUID-named folder under the temp path and returns it; callers
            // delete it when done.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            UnZIP(zipFile, folder);
            return folder;
        }


    }
}
