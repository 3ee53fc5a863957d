using Microsoft.ApplicationInsights;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Resources.Core;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using BrabeVik.PrintHelper;
using ObrefenPrinterExtensionAdditionsWRT;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// Library of utility methods for working with files and folders.
    /// </summary>
    public class FileUtility
    {
        /// <summary>
        /// Sort orders available for file queries.
        /// </summary>
        public enum GetFilesSortOrderEnum : int
        {
            ItemNameAscending = 0,
            ItemNameDescending = 1,
            DateModifiedAscending = 2,
            DateModifiedDescending = 3,
        }

        #region Private Static Members

        /// <summary>
        /// This shared lock serializes GetUniqueFileName across threads, so only one name is built
        /// at a time.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// Helper String for creating Scan Application's Name Prefix from Resource dictionary
        /// </summary>
        private static string _CompanyScanString = "";
        #endregion



        #region Reading, Writing, Creating and Deleting files
        #region Reading

        /// <summary>
        /// Retrieve the contents of a text-based file asynchronously.
        /// </summary>
        /// <param name="file">The file to read.</param>
        /// <param name="fThrow">Whether to throw or swallow exceptions.</param>
        public async static System.Threading.Tasks.Task<string> ReadAllTextAsync(Windows.Storage.StorageFile file, bool fThrow = true)
        {
            try
            {
                // Disposing the reader also disposes the stream it wraps, so the file handle is
                // released even when reading fails.
                using (StreamReader reader = new StreamReader(await file.OpenStreamForReadAsync().ConfigureAwait(false)))
                {
                    // ReadToEnd is synchronous, so it runs on a pool thread to avoid blocking the
                    // caller while the whole file loads into memory.
                    return await System.Threading.Tasks.Task.Run(() => { return reader.ReadToEnd(); }).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            // An empty string is returned only when an exception was swallowed, so an empty file
            // and a failed read look the same to the caller.
            return string.Empty;
        }


        public static async System.Threading.Tasks.Task<StorageFolder> CreateFolderAsync(StorageFolder folderToUse, string folderToCreate)
        {
            // OpenIfExists returns an existing folder untouched, including its contents.
            return await folderToUse.CreateFolderAsync(folderToCreate, CreationCollisionOption.OpenIfExists);
        }

        public static async System.Threading.Tasks.Task<StorageFolder> CreateFolderAsync(StorageFolder folderToUse, string folderToCreate, CreationCollisionOption collisionOption)
        {
            return await folderToUse.CreateFolderAsync(folderToCreate, collisionOption);
        }

        public static async System.Threading.Tasks.Task<StorageFolder> CreateOrReplaceFolderAsync(StorageFolder folderToUse, string folderToCreate)
        {
            // ReplaceExisting removes any existing folder of that name along with everything
            // inside it.
            return await folderToUse.CreateFolderAsync(folderToCreate, CreationCollisionOption.ReplaceExisting);
        }


        /// <summary>
        /// Create a file in a given folder.
        /// This call will replace the file, if it already exists.
        /// </summary>
        /// <param name="folderToUse">The folder to create the file in.</param>
        /// <param name="fileToCreate">The file to create.</param>
        /// <param name="option">CollisionOptions</param>
        public async static System.Threading.Tasks.Task<StorageFile> CreateFileAsync(Windows.Storage.StorageFolder folderToUse, string fileToCreate, CreationCollisionOption option = CreationCollisionOption.ReplaceExisting)
        {
            // The default ReplaceExisting truncates any file already at that name.
            return await folderToUse.CreateFileAsync(fileToCreate, option);
        }
        #endregion Reading and Writing

        #region Lookup File(s)/Folder(s)
        /// <summary>
        /// Retrieve the files that match an arbitrary query...
        /// </summary>
        /// <param name="folderToSearch">The folder to perform the search on.</param>
        /// <param name="query">The query to perform, i.e. "*/.pdf" or "datemodified." "</param>
        /// <param name="start">The 0-based start index.</param>
        /// <param name="max">The maximum number of items to return.</param>
        /// <param name="fUseImageFilter">Whether to restrict the search to image files supported by the printer.</param>
        /// <param name="fThrow">Whether to throw or swallow exceptions.</param>
        public async static System.Threading.Tasks.Task<List<StorageFile>> GetFilesWithQueryAsync(StorageFolder folderToSearch, string query, GetFilesSortOrderEnum eSortOrder = GetFilesSortOrderEnum.DateModifiedAscending, uint start = 0, uint max = uint.MaxValue, bool fUseImageFilter = true, bool fThrow = true)
        {
            List<StorageFile> listOfFiles = new List<StorageFile>();
            try
            {
                // The OrderBySearchRank ordering is only a starting point, because the sort list
                // is cleared and rebuilt below. Passing ValidImageFormats limits results to JPEG
                // extensions, while null applies no extension filter.
                QueryOptions option = new QueryOptions(CommonFileQuery.OrderBySearchRank, fUseImageFilter ? ValidImageFormats : null)
                {
                    UserSearchFilter = query,
                    IndexerOption = IndexerOption.UseIndexerWhenAvailable,
                    FolderDepth = FolderDepth.Shallow
                };

                var queryString = option.SaveToString();

                // Remove any existing sort conditions, config a new one
                option.SortOrder.Clear();

                var sortEntryPropertyName = "System.DateModified";
                bool ascendingOrder = true;
                // The defaults before the switch give a date-modified ascending sort, so a value
                // outside the enum still gets a defined order.
                switch (eSortOrder)
                {
                    case GetFilesSortOrderEnum.ItemNameAscending:
                        sortEntryPropertyName = "System.ItemNameDisplay";
                        ascendingOrder = true;
                        break;
                    case GetFilesSortOrderEnum.ItemNameDescending:
                        sortEntryPropertyName = "System.ItemNameDisplay";
                        ascendingOrder = false;
                        break;
                    case GetFilesSortOrderEnum.DateModifiedAscending:
                        ascendingOrder = true;
                        break;
                    case GetFilesSortOrderEnum.DateModifiedDescending:
                        ascendingOrder = false;
                        break;
                }
                var sortEntry = new SortEntry() { PropertyName = sortEntryPropertyName, AscendingOrder = ascendingOrder };
                option.SortOrder.Add(sortEntry);

                var result = folderToSearch.CreateFileQueryWithOptions(option);

                // start and max page the result set. For example, start 20 and max 10 return at
                // most the 21st to 30th files in the chosen order.
                var listOfAllFiles = await result.GetFilesAsync(start, max);
                listOfFiles = new List<StorageFile>(listOfAllFiles);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            return listOfFiles;
        }

        /// <summary>
        /// A valid list of image formats we can get properties for.
        /// </summary>
        public static readonly List<string> ValidImageFormats = new List<string>()
        {
            ".jpg", ".jpeg", ".jpe", ".jfif"
        };

        /// <summary>
        /// Get the number of files that match a query...
        /// </summary>
        /// <param name="folderToSearch">The folder to perform the search on.</param>
        /// <param name="query">The query to perform, i.e. "*/.pdf" or "datemodified." " </param>
        /// <param name="start">The 0-based start index.</param>
        /// <param name="max">The maximum number of items to return.</param>
        /// <param name="fUseImageFilter">Whether to restrict the search to image files supported by the printer.</param>
        /// <param name="fThrow">Whether to throw or swallow exceptions.</param>
        public async static System.Threading.Tasks.Task<uint> GetFileCountAsync(StorageFolder folderToSearch, string query, uint start = 0, uint max = uint.MaxValue, bool fUseImageFilter = true, bool fThrow = true)
        {
            try
            {
                // This uses the same filter, indexer and shallow-depth settings as
                // GetFilesWithQueryAsync, so counts match what that method would list for the same
                // query.
                QueryOptions option = new QueryOptions(CommonFileQuery.OrderBySearchRank, fUseImageFilter ? ValidImageFormats : null)
                {
                    UserSearchFilter = query,
                    IndexerOption = IndexerOption.UseIndexerWhenAvailable,
                    FolderDepth = FolderDepth.Shallow
                };

                var queryString = option.SaveToString();

                // Remove any existing sort conditions, config a new one
                option.SortOrder.Clear();
                // The sort is fixed here because it has no effect on the count.
                var sortEntry = new SortEntry() { PropertyName = "System.DateModified", AscendingOrder = true };
                option.SortOrder.Add(sortEntry);

                var result = folderToSearch.CreateFileQueryWithOptions(option);

                return await result.GetItemCountAsync();
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            // A swallowed failure reports zero files, which callers cannot tell apart from an
            // empty folder.
            return 0u;
        }

        /// <summary>
        /// Retrieves every file in the folder.
        /// </summary>
        /// <param name="folderToSearch">The folder to get the files from.</param>
        /// <param name="fThrow">Whether or not to throw.</param>
        public async static System.Threading.Tasks.Task<List<StorageFile>> GetFilesAsync(StorageFolder folderToSearch, bool fThrow = true)
        {
            List<StorageFile> listOfFiles = new List<StorageFile>();
            try
            {
                var listOfAllFiles = await folderToSearch.GetFilesAsync();
                listOfFiles = new List<StorageFile>(listOfAllFiles);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            return listOfFiles;
        }

        /// <summary>
        /// Retrieves every folder in the folder.
        /// </summary>
        /// <param name="folderToSearch">The folder to get the folders from.</param>
        /// <param name="fThrow">Whether or not to throw.</param>
        public async static System.Threading.Tasks.Task<List<StorageFolder>> GetFoldersAsync(StorageFolder folderToSearch, bool fThrow = true)
        {
            List<StorageFolder> listOfFolders = new List<StorageFolder>();
            try
            {
                // ConfigureAwait(false) means the code after the await may run off the calling
                // thread, so nothing here touches UI state.
                IReadOnlyList<StorageFolder> listOfAllFolders = await folderToSearch.GetFoldersAsync().AsTask().ConfigureAwait(false);
                listOfFolders = new List<StorageFolder>(listOfAllFolders);
                return listOfFolders;
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            return listOfFolders;
        }

        /// <summary>
        /// Retrieves a single file in the folder.
        /// </summary>
        /// <param name="folderToSearch">The folder to get the file from.</param>
        /// <param name="fileToGet">The file to search for.</param>
        /// <param name="fThrow">Whether or not to throw.</param>
        public async static System.Threading.Tasks.Task<StorageFile> GetFileAsync(StorageFolder folderToSearch, string fileToGet, bool fThrow = true)
        {
            try
            {
                StorageFile file = await folderToSearch.GetFileAsync(fileToGet).AsTask().ConfigureAwait(false);
                return file;
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            // Null is returned only when a lookup failure was swallowed, so callers passing fThrow
            // false must check for it.
            return null;
        }
        #endregion Lookup files

        #region Delete file(s)/folder(s)

        /// <summary>
        /// Deletes all of the files in a folder.
        /// </summary>
        /// <param name="folder">The folder to have all the files deleted.</param>
        /// <param name="fThrow">Should we throw?</param>
        public async static System.Threading.Tasks.Task DeleteAllFiles(StorageFolder folder, bool fThrow = true)
        {
            // Listing the folder happens outside the try, so a failure to enumerate always
            // propagates regardless of fThrow.
            IReadOnlyList<StorageFile> list = await folder.GetFilesAsync();
            foreach (var item in list)
            {
                try
                {
                    // PermanentDelete bypasses the Recycle Bin, so files removed here cannot be
                    // recovered.
                    await item.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception e)
                {
                    Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                    if (fThrow)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes all of the files in the folder with a particular extension.
        /// </summary>
        /// <param name="folder">Folder to delete from.</param>
        /// <param name="sExtension">Extension</param>
        /// <param name="fThrow">Should we throw?</param>
        public async static System.Threading.Tasks.Task DeleteAllFilesWithParticularExtension(StorageFolder folder, string sExtension, bool fThrow = true)
        {
            IReadOnlyList<StorageFile> list = await folder.GetFilesAsync();
            foreach (var item in list)
            {
                // The match is a case-insensitive suffix test on the name. An extension given
                // without a dot also matches names that merely end in those letters, for example
                // "pdf" matches "notapdf".
                if (item.Name.EndsWith(sExtension, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        await item.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch (Exception e)
                    {
                        Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                        if (fThrow)
                        {
                            throw;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Deletes all the files in the list.  BEWARE!
        /// </summary>
        /// <param name="fileList">The list of files to be deleted.</param>
        /// <param name="fThrow">Should we throw?</param>
        public async static System.Threading.Tasks.Task DeleteFiles(List<StorageFile> fileList, bool fThrow = true)
        {
            foreach (var file in fileList.ToList()) // A copy, since a failure clears the list
            {
                try
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (Exception e)
                {
                    // The caller's list is emptied as soon as any delete fails, so the caller
                    // cannot use it afterwards to see which files remain.
                    fileList.Clear();
                    Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                    if (fThrow)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a single file in the folder.
        /// </summary>
        /// <param name="folderToSearch">The folder that contains the file to delete.</param>
        /// <param name="fileToGet">The name of the file to delete.</param>
        /// <param name="fThrow">Whether or not to throw.</param>
        public async static System.Threading.Tasks.Task DeleteFile(StorageFolder folderToSearch, string fileToGet, bool fThrow = true)
        {
            try
            {
                var file = await folderToSearch.GetFileAsync(fileToGet);
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }



        /// <summary>
        /// Deletes a single file
        /// </summary>
        /// <param name="file">Delete this file</param>
        /// <param name="fThrow">Whether or not to throw.</param>
        public async static System.Threading.Tasks.Task DeleteFile(StorageFile file, bool fThrow = true)
        {
            try
            {
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception e)
            {
                // The path is read inside the catch, so a null file raises a new exception here
                // instead of the original one.
                string eMsg = "Failed to delete file '" + file.Path + "'. Message: " + e.Message;
                Logging.LogErr(eMsg);
                if (fThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Get the dimensions of an image file.
        /// </summary>
        /// <param name="file">The files.</param>
        /// <param name="fThrow">Whether or not to throw.</param>
        public async static System.Threading.Tasks.Task<(int width, int height, double dpi)> GetImageFileProperties(StorageFile file, bool fThrow = true)
        {
            var width = 0;
            var height = 0;
            double dpi = 0;
            try
            {
                var imageProperties = file.Properties;
                var props = await imageProperties.GetImagePropertiesAsync();
                // Dimensions are narrowed from uint to int for the returned tuple.
                width = (int)props.Width;
                height = (int)props.Height;
                var properties = await props.RetrievePropertiesAsync(new List<string> { "System.Image.HorizontalResolution" });
                // If the horizontal resolution is missing, the cast throws. The catch then returns
                // whatever width and height were already read, with dpi left at 0 when not
                // throwing.
                dpi = (double)properties["System.Image.HorizontalResolution"];
            }
            catch (Exception e)
            {
                string eMsg = "Failed to obtain image properties: '" + file.Path + "'. Message: " + e.Message;
                Logging.LogErr(eMsg);
                if (fThrow)
                {
                    throw;
                }
            }
            return (width, height, dpi);
        }
        #endregion

        #region Utility
        /// <summary>
        /// Create a unique file name with a particular extension / type...
        /// </summary>
        /// <param name="extension">extension</param>
        public static string GetUniqueFileNameUsingGUID(string extension)
        {
            string uniqueFilename = string.Format("{0}", Guid.NewGuid());
            return AddExtension(uniqueFilename, extension);
        }

        /// <summary>
        /// Create a unique file name with a particular extension / type...
        /// </summary>
        /// <param name="prefix">prefix in file name</param>
        /// <param name="extension">extension</param>
        public static string GetUniqueFileName(string prefix, string extension)
        {
            string uniqueFilename;
            // Names come from the clock to hundredths of a second. Holding the lock keeps
            // concurrent callers from reading the clock in the middle of another call.
            lock (fileLock)
            {
                uniqueFilename = AddExtension(GetUniqueFilenameBaseFromPrefix(prefix), extension);
            }
            return uniqueFilename;
        }

        /// <summary>
        /// Create a file base name from a prefix...
        /// </summary>
        public static string GetUniqueFilenameBaseFromPrefix(string prefix)
        {
            // An empty or null prefix falls back to the English day-of-week name, so the result
            // never starts with a space.
            var name = string.IsNullOrEmpty(prefix) ? DateTime.Now.DayOfWeek.ToString() : prefix;
            // The pattern yields the prefix, a space, eight date digits, a space, then six time
            // digits plus two hundredths digits, for example "Scan yyyyMMdd HHmmssff". Two calls
            // within the same hundredth of a second produce the same name.
            name += " " + DateTime.Now.ToString("yyyyMMdd HHmmssff");
            return name;
        }

        /// <summary>
        /// Create a file base name from a prefix with an optional date and time part...
        /// </summary>
        public static string GetUniqueFilenameBaseFromPrefixWithCondition(string prefix, bool isDateRequired, bool isTimeRequired, bool isYearFirst, bool instantiateDate = true)
        {
            // The placeholder strings used when instantiateDate is false come from the
            // "TextResources" resource file.
            ResourceLoader resourceLoader = ResourceLoader.GetForViewIndependentUse("TextResources");
            // minFormat and secFormat start as format patterns. When the matching flag is set,
            // they are overwritten with the text that actually goes into the name.
            string minFormat = isYearFirst ? "yyyyMMdd" : "MMddyyyy",
                   secFormat = "HHmmss",
                   // Left-to-right mark keeps the file name readable for right-to-left languages.
                   order = (ResourceContext.GetForCurrentView().QualifierValues["LayoutDirection"] == "RTL") ? Convert.ToChar(8206).ToString() : string.Empty;
            DateTime now = DateTime.Now;

            if (string.IsNullOrEmpty(prefix))
            {
                prefix = now.DayOfWeek.ToString();
            }

            if (isDateRequired)
            {
                // When instantiateDate is false, localized placeholder text is inserted instead of
                // the current date, presumably for showing a sample name rather than creating a
                // file.
                minFormat = " " + (instantiateDate ? now.ToString(minFormat) : (isYearFirst ? resourceLoader.GetString("IDS_YYYYMMDD") : resourceLoader.GetString("IDS_MMDDYYYY")));
            }
            if (isTimeRequired)
            {
                secFormat = " " + (instantiateDate ? now.ToString(secFormat) : resourceLoader.GetString("IDS_HHMMSS"));
            }
            // An unset date or time flag drops that part entirely, leaving only the prefix. For
            // right-to-left layouts, the mark characters go before the prefix.
            return order + order + prefix + (isDateRequired ? minFormat : "") + (isTimeRequired ? secFormat : "");
        }

        /// <summary>
        /// Appends the extension to the file name...
        /// </summary>
        public static string AddExtension(string filename, string extension)
        {
            if (!string.IsNullOrEmpty(extension))
            {
                // The extension may be given with or without a leading dot, so "pdf" and ".pdf"
                // both produce "name.pdf". A null or empty extension leaves the name unchanged.
                if (!extension.StartsWith(".", StringComparison.InvariantCulture))
                {
                    filename += "." + extension;
                }
                else
                {
                    filename += extension;
                }
            }
            return filename;
        }

        public async static System.Threading.Tasks.Task DeleteOlderFiles(StorageFolder folderToPurge, double days = 30, bool fThrow = true)
        {
            try
            {
                // The cutoff is midnight today minus the given number of days. It is written in
                // the current culture's short date format inside an Advanced Query Syntax filter
                // on creation date, not modified date.
                var dateTimeString = $"System.DateCreated:<{ DateTime.Today.Subtract(TimeSpan.FromDays(days)).ToShortDateString()}";
                // The image filter is turned off so files of every type are purged. fThrow is
                // forced to true so query failures reach this method's own catch, which applies
                // the caller's fThrow.
                var fileList = await GetFilesWithQueryAsync(folderToPurge, dateTimeString, GetFilesSortOrderEnum.DateModifiedAscending, 0u, uint.MaxValue, false, true);
                foreach (var file in fileList)
                {
                    // Deletion is permanent, bypassing the Recycle Bin. The first file that fails
                    // to delete stops the rest of the purge.
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Rename a file safely...
        /// </summary>
        public async static System.Threading.Tasks.Task RenameFile(StorageFile oldFile, string newFileName, NameCollisionOption option = NameCollisionOption.ReplaceExisting, bool fThrow = true)
        {
            try
            {
                // The default ReplaceExisting silently overwrites any file already using the new
                // name.
                await oldFile.RenameAsync(newFileName, option);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }

        #region Copy file
        public async static System.Threading.Tasks.Task CopyFileAndReplace(StorageFile oldFile, StorageFile newFile, NameCollisionOption option = NameCollisionOption.ReplaceExisting, bool fThrow = true)
        {
            try
            {
                // CopyAndReplaceAsync overwrites the contents of newFile in place. The option
                // argument plays no part in this call.
                await oldFile.CopyAndReplaceAsync(newFile);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Copy one file to another...
        /// </summary>
        public async static System.Threading.Tasks.Task CopyFile(StorageFile oldFile, StorageFolder newFolder, string newFileName, NameCollisionOption option = NameCollisionOption.ReplaceExisting, bool fThrow = true)
        {
            try
            {
                await oldFile.CopyAsync(newFolder, newFileName, option);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Copy one file to another...returning the new file...
        /// </summary>
        public async static System.Threading.Tasks.Task<StorageFile> CopyAndReturnNewFile(StorageFile oldFile, StorageFolder newFolder, string newFileName, NameCollisionOption option = NameCollisionOption.ReplaceExisting, bool fThrow = true)
        {
            StorageFile file;
            try
            {
                file = await oldFile.CopyAsync(newFolder, newFileName, option);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
                // When exceptions are swallowed, the file already at the target name is returned,
                // or an empty one is created, so the caller still receives a StorageFile. An error
                // here is not caught.
                file = await newFolder.CreateFileAsync(newFileName, CreationCollisionOption.OpenIfExists);
            }
            return file;
        }
        #endregion Copy file

        #region Move file
        public async static System.Threading.Tasks.Task MoveFileAndReplace(StorageFile oldFile, StorageFile newFile, NameCollisionOption option = NameCollisionOption.ReplaceExisting, bool fThrow = true)
        {
            try
            {
                // MoveAndReplaceAsync replaces newFile with oldFile, and oldFile no longer exists
                // at its original location afterwards.
                await oldFile.MoveAndReplaceAsync(newFile);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Move one file to another folder...
        /// </summary>
        public async static System.Threading.Tasks.Task MoveFile(StorageFile oldFile, StorageFolder newFolder, string newFileName, NameCollisionOption option = NameCollisionOption.ReplaceExisting, bool fThrow = true)
        {
            try
            {
                // With the default ReplaceExisting, a file of the same name in the target folder
                // is overwritten.
                await oldFile.MoveAsync(newFolder, newFileName, option);
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the size of the file in bytes
        /// </summary>
        public async static System.Threading.Tasks.Task<ulong> GetFileSize(StorageFile file, bool fThrow = true)
        {
            try
            {
                BasicProperties currentProperties = await file.GetBasicPropertiesAsync();
                return currentProperties.Size;
            }
            catch (Exception e)
            {
                Logging.LogErr(string.Concat("Logging an exception in this method. Message: ", e.Message));
                if (fThrow)
                {
                    throw;
                }
            }
            // A swallowed failure reports a size of 0, the same as an empty file.
            return 0;
        }
        #endregion Move file

        #region Fixup
        /// <summary>
        /// Fixup the file name - if it is empty - to a name like Obrefen Scan YYYYMMDD HHmmss...with a valid extension...
        /// </summary>
        public static string FixUpFileName(string fileNameNoExtension, string extension)
        {
            if (string.IsNullOrWhiteSpace(fileNameNoExtension))
            {
                // The localized prefix is loaded once and cached in a static field. An empty
                // string means it has not been loaded yet, so an empty resource value is looked up
                // again on every call.
                if (_CompanyScanString == "")
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("TextResources");
                    _CompanyScanString = resourceLoader.GetString("IDS_COMPANY_SCAN");
                }
                // A blank or whitespace-only name becomes the localized prefix followed by a
                // timestamp and the extension.
                return GetUniqueFileName(_CompanyScanString, extension);
            }
            else
            {
                // Unlike AddExtension, no dot is inserted here, so the extension must already
                // include its leading dot. The comparison uses the current culture and is
                // case-sensitive, so "scan.PDF" with ".pdf" becomes "scan.PDF.pdf".
                if (!fileNameNoExtension.EndsWith(extension))
                {
                    return fileNameNoExtension + extension;
                }
                else
                {
                    return fileNameNoExtension;
                }
            }
        }

        /// <summary>
        /// Is the type of file supported by the application...
        /// </summary>
        public static bool IsOfFileType(string typeOfFile, List<string> typesToCheck)
        {
            // A null or empty type list, or an empty type string, is treated as unsupported.
            if (typesToCheck?.Count > 0 && !string.IsNullOrEmpty(typeOfFile))
            {
                // Only the input is lowercased, so entries in typesToCheck must be lowercase to
                // match. This is a substring test, so ".jpe" also matches "photo.jpeg".
                typeOfFile = typeOfFile.ToLowerInvariant();
                return typesToCheck.Any(s => typeOfFile.Contains(s));
            }
            return false;
        }

        /// <summary>
        /// Make a safe file name from a printer name...
        /// </summary>
        public static string MakeSafeFileNameFromPrinterName(string printerName)
        {
            return ConversionUtilities.ConvertPrinterNameToSafeFileName(printerName);
        }
        #endregion

        /// <summary>
        /// Create a unique file and write the contents to it.
        /// </summary>
        /// <param name="folder"><see cref="StorageFolder"/> to find or create the file in.</param>
        /// <param name="sContents">Content string to be written to file.</param>
        /// <returns>the file name.</returns>
        public static async System.Threading.Tasks.Task<string> CreateUniqueFileAndWriteContentsAsync(StorageFolder folder, string sContents)
        {
            // The GUID name is already unique. GenerateUniqueName adds a suffix if a clash still
            // occurs, so the returned Name may differ from the generated GUID string.
            StorageFile uniqueFile = await folder.CreateFileAsync(FileUtility.GetUniqueFileNameUsingGUID(".xml"), CreationCollisionOption.GenerateUniqueName);
            // The text is written after creation, so a failure here leaves an empty file behind in
            // the folder.
            await FileIO.WriteTextAsync(uniqueFile, sContents);
            return uniqueFile.Name;
        }
        #endregion
        #endregion Reading, Writing, Creating and Deleting files
    }
}
