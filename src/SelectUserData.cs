namespace SiruChaCreate
{
    class SelectUserData
    {
        /// <summary>
        /// The user-data root that holds the data folders. The start sets it.
        /// </summary>
        public static string userDataFolderName;
    }
}
