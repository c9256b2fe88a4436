/*
 * Reads JSON activities as their concrete classes. ReadJson buffers the whole object, finds its
 * ActivityType property by any letter case and maps that enum value through ActivityClasses to a
 * class. It then creates an instance of that class and lets the serializer fill every field from
 * the buffered JSON. An absent or unmapped type falls back to a plain BaseTransferActivity.
 * Writing is left to Json.NET's default serialization.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calbetro.Tracker.Transfer
{
    /// <summary>
    /// Reads a <see cref="BaseTransferActivity"/> as the class that its ActivityType names, with all the fields of that class.
    /// </summary>
    public class ActivityTransferConverter : JsonConverter
    {
        /// <summary>
        /// Undefined and any value missing from this table create a plain BaseTransferActivity, so
        /// a new activity type needs an entry here to keep its own fields.
        /// </summary>
        private static readonly Dictionary<TransferActivityType, Type> ActivityClasses = new Dictionary<TransferActivityType, Type>
        {
            {TransferActivityType.ObjectPropertyActivity, typeof(TransferObjectPropertyActivity)},
            {TransferActivityType.ReferenceObjectActivity, typeof(TransferReferenceObjectActivity)},
            {TransferActivityType.SourceAttachmentActivity, typeof(TransferSourceAttachmentActivity)},
            {TransferActivityType.TransitionActivity, typeof(TransferTransitionActivity)},
            {TransferActivityType.UploadAttachmentActivity, typeof(TransferUploadAttachmentActivity)},
            {TransferActivityType.RestrictionActivity, typeof(TransferRestrictionActivity)},
            {TransferActivityType.EmailActivity, typeof(TransferEmailActivity)},
            {TransferActivityType.CommentActivity, typeof(TransferCommentActivity)},
            {TransferActivityType.ServiceCallActivity, typeof(TransferServiceCallActivity)}
        };

        /// <summary>
        /// False makes Json.NET serialize activities by default instead of calling WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(BaseTransferActivity);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            // Buffering into a JObject lets the type be read before the instance exists, wherever
            // ActivityType stands among the properties.
            var json = JObject.Load(reader);
            var activityType = json.GetValue(nameof(BaseTransferActivity.ActivityType), StringComparison.OrdinalIgnoreCase);
            // A missing ActivityType property gives Undefined, which has no table entry.
            var type = activityType == null ? TransferActivityType.Undefined : activityType.ToObject<TransferActivityType>(serializer);
            var activity = Activator.CreateInstance(ActivityClasses.TryGetValue(type, out var activityClass) ? activityClass : typeof(BaseTransferActivity));
            // A new reader over the buffered JObject is needed because the original reader has
            // already consumed the object.
            serializer.Populate(json.CreateReader(), activity);
            return activity;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
