/*
 * Contract for a custom status part: builds its main and right-side elements, then refreshes them
 * from status data.
 */
using System.Collections.Generic;
using System.Windows;

namespace Sky
{
    public interface IStatusTeil
    {
        FrameworkElement Bauen(ResourceDictionary r);
        FrameworkElement BauenRechts(ResourceDictionary r);
        void Aktualisieren(bool laeuft, Dictionary<string, object> st);
    }
}
