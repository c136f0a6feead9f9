/*
 * Pairs a file name with an MD5 string through settable properties.
 */
namespace talnoza.FilesManager
{
    public class FileRequired
    {
        private string name;
        private string md5;
        #region Public properties
        public string Name { get => name; set => name = value; }
        public string MD5 { get => md5; set => md5 = value; }
        #endregion
        /// <summary>
        /// Both stay null until set.
        /// </summary>
        public FileRequired()
        {
        }
    }
} 
