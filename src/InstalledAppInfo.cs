/*
 * Stores an identifier string and an installation timestamp as freely settable properties, with no
 * validation or defaults beyond the field types.
 */
using System;

namespace talnoza.FilesManager
{
    public class InstalledAppInfo
    {
        private string id;
        private DateTime installed;

        public string Id { get => id; set => id = value; }
        public DateTime Installed { get => installed; set => installed = value; }
    }
}
