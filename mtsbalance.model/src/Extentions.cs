/*
 * Adds each item of a sequence to an ObservableCollection by calling Add in order, so observers
 * get one change event per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace braravex.w7p.mtsbalance
{
    public static class Extentions
    {
        public static void AddRange<T>( this ObservableCollection<T> oc, IEnumerable<T> collection)
        {
            foreach (T c in collection)
            {
                oc.Add(c);
            }
        }        
    }
}
