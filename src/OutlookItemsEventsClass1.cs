/*
 * The connection to the items of one Outlook folder; AddinModule connects it to Sent Items at
 * startup and removes it at shutdown.
 */
using AddinExpress.MSO;

namespace MelleMex
{
    public class OutlookItemsEventsClass1 : ADXOutlookItemsEvents
    {
        public OutlookItemsEventsClass1(ADXAddinModule module)
            : base(module)
        {
        }
    }
}
