using System.IO;
using System.Linq;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    /// <summary>
    /// Класс для операций с директориями
    /// </summary>
    public static class DirectoryOperations
    {
        /// <summary>
        /// Backslash and colon are not listed, so a path like C:\Data passes.
        /// </summary>
        private static string PROHIBITED_SIGNS = "*|<>?/\"";

        /// <summary>
        /// Максмиальное количество символов в пути до директории
        /// </summary>
        public const int MAX_LENGTH_PATH_STRING_TO_DIRECTORY = 248;

        /// <summary>
        /// Данный метод проверяет наличие директории в файловой системе и
        /// создает директорию по указанному пути в случае ее отсутствия.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="needCreate"></param>
        public static bool CheckExistsDirectory(string path, bool needCreate)
        {
            // Relative paths are resolved against the current directory.
            var fullPath = Path.GetFullPath(path);

            var isExists = Directory.Exists(fullPath);

            if (!isExists && needCreate)
            {
                Directory.CreateDirectory(fullPath);
            }

            // Returns whether the folder existed before the call, so it returns false even after
            // creating it.
            return isExists;
        }

        /// <summary>
        /// Данный метод проверяет путь для директории на наличие запрещенных
        /// системой Windows символов
        /// </summary>
        /// <param name="path"></param>
        public static bool CheckingDirectoryPathForForbiddenCharacters(string path, out char character)
        {
            character = '\0';
            // Null, empty or whitespace counts as acceptable, and character stays '\0'.
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            // Signs are checked in list order, not path order: for "a?b*" the reported sign is
            // '*'.
            foreach (var prohibitedSign in PROHIBITED_SIGNS)
            {
                if (path.Contains(prohibitedSign))
                {
                    character = prohibitedSign;
                    return false;
                }
            }
            return true;
        }

    }
}
