/*
 * Describes the languages the app offers to the user. Each entry pairs a culture key with a
 * display caption and a resource path to a flag image. A static constructor fills one shared list
 * with English and Simplified Chinese before the class is first used.
 */
using System;
using System.Collections.Generic;

namespace JallaZa.I18N
{
    public class AppLanguage
    {
        public override string ToString()
        {
            // Produces text such as "English [en]".
            return String.Format("{0} [{1}]", Caption, Key);
        }

        public string Key { get; set; }

        public string Caption { get; set; }

        public string FlagURL { get; set; }

        public static List<AppLanguage> AvailableLanguages { get; }

        static AppLanguage()
        {
            AvailableLanguages = new List<AppLanguage>();
            AvailableLanguages.Add(new AppLanguage() { Key = "en", Caption = "English", FlagURL = "/JallaZa.I18N;Component/Flags/uk.png" });
            AvailableLanguages.Add(new AppLanguage() { Key = "zh-Hans", Caption = "中文(简体)", FlagURL = "/JallaZa.I18N;Component/Flags/China.png" });
        }
    }
}
