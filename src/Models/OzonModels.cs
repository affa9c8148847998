/*
 * Response shapes for Ozon seller API calls deserialized with Json.NET: product list pages,
 * product info, descriptions, and archive and delete results. The nesting mirrors the JSON. List
 * and description responses wrap their data in a result object, while the info and delete
 * responses carry their arrays at the top level.
 */
using System.Collections.Generic;

namespace JALNENIA.Prohibited.Check.Models
{
    // Property names follow Ozon's snake_case JSON fields, which Json.NET matches ignoring case.

    public sealed class OzonProductListResponse
    {
        public OzonProductListResult Result { get; set; }
    }

    public sealed class OzonProductListResult
    {
        public List<OzonProductListItem> Items { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Cursor returned by the list call for requesting the following page.
        /// </summary>
        public string Last_Id { get; set; }
    }

    public sealed class OzonProductListItem
    {
        public long Product_Id { get; set; }
        public string Offer_Id { get; set; }
        public bool Archived { get; set; }
    }

    public sealed class OzonProductInfoResponse
    {
        public List<OzonProductInfoItem> Items { get; set; }
    }

    public sealed class OzonProductInfoItem
    {
        public string Offer_Id { get; set; }
        public long Sku { get; set; }
        public string Name { get; set; }
        public string Updated_At { get; set; }
        public long Description_Category_Id { get; set; }
        public long Type_Id { get; set; }
        public bool Is_Archived { get; set; }
        public OzonProductStatuses Statuses { get; set; }
        public List<OzonProductError> Errors { get; set; }
    }

    public sealed class OzonProductStatuses
    {
        public string Status { get; set; }
        public string Status_Failed { get; set; }
        public string Moderate_Status { get; set; }
        public string Validation_Status { get; set; }
        public string Status_Name { get; set; }
        public string Status_Description { get; set; }
        /// <summary>
        /// Nullable so that an absent is_created field stays null instead of reading as false.
        /// </summary>
        public bool? Is_Created { get; set; }
    }

    public sealed class OzonProductError
    {
        public string Code { get; set; }
        public string Field { get; set; }
        public string State { get; set; }
        public string Level { get; set; }
        public OzonProductErrorTexts Texts { get; set; }
    }

    public sealed class OzonProductErrorTexts
    {
        public string Attribute_Name { get; set; }
        public string Description { get; set; }
        public string Short_Description { get; set; }
        public string Message { get; set; }
    }

    public sealed class OzonDescriptionResponse
    {
        public OzonDescriptionResult Result { get; set; }
    }

    public sealed class OzonDescriptionResult
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public sealed class OzonArchiveResponse
    {
        /// <summary>
        /// Archiving reports a single boolean for the whole call, unlike deletion, which returns a
        /// status per offer.
        /// </summary>
        public bool Result { get; set; }
    }

    public sealed class OzonDeleteResponse
    {
        /// <summary>
        /// Per-offer outcomes identified by Offer_Id, so within one delete response each offer
        /// succeeds or fails on its own, with Error describing the failure.
        /// </summary>
        public List<OzonDeleteStatus> Status { get; set; }
    }

    public sealed class OzonDeleteStatus
    {
        public string Offer_Id { get; set; }
        public bool Is_Deleted { get; set; }
        public string Error { get; set; }
    }
}
