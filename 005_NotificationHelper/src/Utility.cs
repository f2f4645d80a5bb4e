using System;
using System.Collections.Generic;

namespace NotificationHelper
{
    public static class Utility
    {
        /// <summary>
        ///  The parts of sValue between separators
        /// </summary>
        public static List<String> StringToList(String sValue, String sSeparator)
        {
            return new List<String>(sValue.Split(new String[] { sSeparator }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
