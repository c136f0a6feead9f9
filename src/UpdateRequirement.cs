/*
 * Builds and saves a list of files an update needs, each with an optional MD5 checksum, plus
 * separate name lists for files to register and files to unregister. Lines shaped "name:md5", with
 * a ">" marker to register or a "<" marker to unregister, are parsed by AddFile, one at a time,
 * through AddLines, or from disk by LoadFromFile. SaveAs writes the same format back. Every lookup
 * compares trimmed, lower-cased text, so names differing only in case or outer spaces count as one
 * file. A required file's checksum can be filled in later but never changed to a different value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace talnoza.FilesManager
{
    public class UpdateRequirement
    {
        /// <summary>
        /// Required entries in insertion order, which SaveAs keeps; AddFile lets each name,
        /// ignoring case and outer spaces, appear only once.
        /// </summary>
        private List<FileRequired> _requiredFiles;
        private List<String> _registerFiles;
        private List<String> _unregisterFiles;

        /// <summary>
        /// These return the live lists without copying, so callers see later additions.
        /// </summary>
        public IEnumerable<FileRequired> requiredFiles { get { return _requiredFiles; } }
        public IEnumerable<String> registerFiles { get { return _registerFiles; } }
        public IEnumerable<String> unregisterFiles { get { return _unregisterFiles; } }

        public UpdateRequirement()
        {
            _requiredFiles = new List<FileRequired>();
            _registerFiles = new List<string>();
            _unregisterFiles = new List<string>();
        }

        /// <summary>
        /// Example: "&gt;lib.dll:ABC" yields name "lib.dll" and md5 "ABC", registers the name and
        /// requires it with that checksum; "&lt;old.dll" only lands in the unregister list.
        /// </summary>
        public void AddFile(String fileLine) {
            String fileName="", md5="";
            Boolean isForRegister=false, isForUnregister = false;

            // Only the first two colon-separated parts are used; text after a second colon is
            // dropped.
            if (fileLine.Contains(':'))
            {
                fileName = fileLine.Split(':')[0];
                md5 = fileLine.Split(':')[1];
            }
            else
                fileName = fileLine;

            // Replace strips every marker anywhere in the name, not just a leading one.
            if (fileName.Contains('>')) {
                fileName = fileName.Replace(">", "");
                isForRegister = true;
            }

            if (fileName.Contains('<')) {
                fileName = fileName.Replace("<", "");
                isForUnregister = true;
            }
            
            if (isForRegister)
                AddForRegister(fileName);

            // An unregister line never becomes a required file; a line carrying both markers ends
            // up in both the register and unregister lists.
            if (isForUnregister == false)
               AddFile(fileName, md5);
            else 
                AddForUnregister(fileName);
        }

        public void AddLines(String[] lines) {
            foreach (String x in lines)
                AddFile(x);
        }

        /// <summary>
        /// New entries store the trimmed name and checksum, with null stored as an empty checksum.
        /// A repeat name either fills in a missing checksum or is ignored when it brings none or
        /// the same one.
        /// </summary>
        public void AddFile(String fileName, String MD5) {
            FileRequired fr = getRequiredByName(fileName);
            if (fr == null)
            {
                fr = new FileRequired();
                fr.Name = fileName.Trim();
                fr.MD5 = MD5 == null ? "" : MD5.Trim();

                _requiredFiles.Add(fr);
            }
            else
            {
                // A blank stored checksum takes the new value as given. Two non-blank checksums
                // that differ beyond case and outer spaces throw.
                if (String.IsNullOrWhiteSpace(fr.MD5) && !String.IsNullOrWhiteSpace(MD5))
                    fr.MD5 = MD5;
                else if (!String.IsNullOrWhiteSpace(MD5) && !String.IsNullOrWhiteSpace(fr.MD5))
                    if (MD5.Trim().ToLower() != fr.MD5.Trim().ToLower())
                        throw new Exception("Incongruencia en la generación del requerimiento de archivos. Ya hay un archivo requerido con una firma diferente.");
            }
        }

        public void AddForRegister(String filename) {
            if (!IsForRegister(filename))
                _registerFiles.Add(filename);
        }

        public void AddForUnregister(String filename) {
            if (!IsForUnegister(filename))
                _unregisterFiles.Add(filename);
        }

        public Boolean IsForRegister(String filename) {
            foreach (String x in _registerFiles)
                if (x.Trim().ToLower() == filename.Trim().ToLower())
                    return true;
            return false;
        }

        public Boolean IsForUnegister(String filename)
        {
            foreach (String x in _unregisterFiles)
                if (x.Trim().ToLower() == filename.Trim().ToLower())
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first match, or null when no name matches.
        /// </summary>
        public FileRequired getRequiredByName(String filename)
        {
            foreach (FileRequired x in _requiredFiles)
                if (x.Name.Trim().ToLower() == filename.Trim().ToLower())
                    return x;

            return null;
        }

        public FileRequired getRequiredByMD5(String md5)
        {
            foreach (FileRequired x in _requiredFiles)
                if (x.MD5.Trim().ToLower() == md5.Trim().ToLower())
                    return x;

            return null;
        }

        public Boolean IsRequiredByMD5(String md5)
        {
            foreach (FileRequired x in _requiredFiles)
                if (x.MD5.Trim().ToLower() == md5.Trim().ToLower())
                    return true;

            return false;
        }

        /// <summary>
        /// An empty list counts as valid.
        /// </summary>
        public Boolean ValidateAllWithMD5()
        {
            foreach (FileRequired x in _requiredFiles)
                if (String.IsNullOrWhiteSpace(x.MD5))
                    return false;

            return true;
        }

        public Boolean IsRequiredByName(String filename) {
            foreach (FileRequired x in _requiredFiles)
                if (x.Name.Trim().ToLower() == filename.Trim().ToLower())
                    return true;

            return false;
        }

        /// <summary>
        /// Blank lines are skipped. A conflicting checksum throws partway through loading.
        /// </summary>
        public static UpdateRequirement LoadFromFile(String file)
        {
            String[] lines = File.ReadAllLines(file);
            UpdateRequirement result = new UpdateRequirement();
            foreach (String line in lines)
                if (!String.IsNullOrWhiteSpace(line))
                    result.AddFile(line);

            return result;
        }

        public void RemoveFile(String filename)
        {
            // Because AddFile keeps names unique, at most one entry matches. The register and
            // unregister lists are left untouched.
            for (int i = _requiredFiles.Count - 1; i >= 0; i--)
                if (_requiredFiles[i].Name.ToLower().Trim() == filename.Trim().ToLower())
                {
                    _requiredFiles.RemoveAt(i);
                    return;
                }
        }

        public void SaveAs(String file) {
            // The saved format needs a checksum on every required line.
            if (!ValidateAllWithMD5())
                throw new Exception("No se puede guardar un archivo de requerimiento de archivos si no se cuenta con todas las firmas.");

            StringBuilder text = new StringBuilder();
            foreach (FileRequired f in _requiredFiles)
            {
                String line = f.Name+":"+f.MD5;
                // Registered names that have no required entry are not written, so they are gone
                // after a reload.
                if (IsForRegister(f.Name))
                    line = ">" + line;
                text.AppendLine(line);
            }
            
            foreach (String fileName in _unregisterFiles)
                text.AppendLine("<" + fileName);

            // Encoding.UTF8 writes a byte-order mark, which File.ReadAllLines recognizes when
            // LoadFromFile reads the file back.
            File.WriteAllText(file, text.ToString(), Encoding.UTF8);
        }

    }
}
