/*
 * Switches the UI language by loading a XAML string dictionary for a locale and placing it in the
 * first slot of the application's merged dictionaries.
 */
using System;
using System.Windows;

namespace L2_Launcher
{
    public static class LanguageManager
    {
        public static void SetLanguage(string locale)
        {
            try
            {
                ResourceDictionary dict = new ResourceDictionary();
                // For locale "es" the source is "Languages/Strings.es.xaml". A missing file throws
                // here, before anything is removed, so the current language stays.
                dict.Source = new Uri($"Languages/Strings.{locale}.xaml", UriKind.Relative);

                // Eliminar diccionarios anteriores de forma limpia
                var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                if (mergedDictionaries.Count > 0)
                {
                    // Treats slot 0 as the language dictionary and removes whatever is there.
                    mergedDictionaries.RemoveAt(0);
                }

                mergedDictionaries.Insert(0, dict);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error cargando el idioma: " + ex.Message);
            }
        }
    }
}
