/*
 * Converts email notification settings between loosely typed dictionaries and typed models: the
 * dictionary constructors build models row by row, and ToDictionary writes them back under the
 * same keys, notificationEvent and notificationRecipient, so a model round-trips through those
 * names.
 */
using System.Collections.Generic;
using System.Linq;
using Calbetro.Common;

namespace Calbetro.Tracker.Transfer
{
    public class EmailNotificationModel
    {
        public string NotificationEvent { get; set; }

        public string[] NotificationRecipient { get; set; }

        public EmailNotificationModel() { }

        public EmailNotificationModel(IDictionary<string, object> data)
        {
            NotificationEvent = data.GetValueOrDefault<string>("notificationEvent");
            // ToArray materialises the sequence at once, so the model keeps its own array rather
            // than a lazy query over the dictionary.
            NotificationRecipient = data.GetAsEnumerable<string>("notificationRecipient").ToArray();
        }

        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
                {
                    {"notificationRecipient", NotificationRecipient},
                    {"notificationEvent", NotificationEvent}
                };
        }
    }

    public class EmailNotificationSettingsModel
    {
        public List<EmailNotificationModel> ItemNotificationSettings { get; set; }

        public List<EmailNotificationModel> NotificationSettings { get; set; }

        public EmailNotificationSettingsModel() {}

        public EmailNotificationSettingsModel(IDictionary<string, object> data)
        {
            // Both row lists are read before either property is set; each row becomes one
            // EmailNotificationModel, in the same order.
            var notificationSettingsRow = data.GetObjects("notificationSettings");
            var itemNotificationSettingsRow = data.GetObjects("itemNotificationSettings");

            NotificationSettings = notificationSettingsRow.Select(x => new EmailNotificationModel(x)).ToList();
            ItemNotificationSettings = itemNotificationSettingsRow.Select(x => new EmailNotificationModel(x)).ToList();
        }

        /// <summary>
        /// Static, so callers can convert either list; it returns one dictionary per notification
        /// in list order, e.g. two models give an array of two.
        /// </summary>
        public static Dictionary<string, object>[] ToDictionary(List<EmailNotificationModel> notifications)
        {
            return notifications.Select(x => x.ToDictionary()).ToArray();
        }
    }
}
