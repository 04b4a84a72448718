// Stand-in for the generated Exchange web-service (SOAP) client: the FindItem operation and the
// types the Exchange plug-in's legacy calendar route calls, on the System.ServiceModel packages.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    internal static class Namespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Namespaces.Messages)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Namespaces.Messages + "/FindItem")]
        [ServiceKnownType(typeof(CalendarItemType))]
        [ServiceKnownType(typeof(FindItemResponseMessageType))]
        [ServiceKnownType(typeof(ArrayOfRealItemsType))]
        [ServiceKnownType(typeof(CalendarViewType))]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
    {
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Namespaces.Types)] public ExchangeImpersonationType? ExchangeImpersonation;
        [MessageHeader(Namespace = Namespaces.Types)] public MailboxCultureType? MailboxCulture;
        [MessageHeader(Namespace = Namespaces.Types)] public RequestServerVersion? RequestVersion;
        [MessageHeader(Namespace = Namespaces.Types)] public TimeZoneContextType? TimeZoneContext;
        [MessageHeader(Namespace = Namespaces.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = Namespaces.Types)] public ManagementRoleType? ManagementRole;
        [MessageBodyMember(Name = "FindItem", Namespace = Namespaces.Messages)] public FindItemType? FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType? exchangeImpersonation, MailboxCultureType? mailboxCulture, RequestServerVersion? requestVersion,
            TimeZoneContextType? timeZoneContext, DateTimePrecisionType dateTimePrecision, ManagementRoleType? managementRole, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            MailboxCulture = mailboxCulture;
            RequestVersion = requestVersion;
            TimeZoneContext = timeZoneContext;
            DateTimePrecision = dateTimePrecision;
            ManagementRole = managementRole;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages)] public FindItemResponseType FindItemResponse1 = new();
    }

    /// <summary>
    /// These header types are empty here, so a set header is sent as an empty element. In the EWS
    /// schema, RequestServerVersion carries a Version attribute, MailboxCulture a culture name and
    /// ExchangeImpersonation the user to act as.
    /// </summary>
    [XmlType(Namespace = Namespaces.Types)] public class ExchangeImpersonationType { }
    [XmlType(Namespace = Namespaces.Types)] public class MailboxCultureType { }
    [XmlType(Namespace = Namespaces.Types)] public class RequestServerVersion { }
    [XmlType(Namespace = Namespaces.Types)] public class TimeZoneContextType { }
    [XmlType(Namespace = Namespaces.Types)] public class ManagementRoleType { }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DateTimePrecisionType { Seconds, Milliseconds }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType? ItemShape;

        /// <summary>
        /// Only CalendarView is mapped here, while EWS FindItem also takes paged views, a
        /// restriction, grouping and a sort order.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object? Item;

        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types)]
        public DistinguishedFolderIdType[]? ParentFolderIds;

        [XmlAttribute] public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

    [XmlType(Namespace = Namespaces.Types)]
    public class DistinguishedFolderIdType
    {
        [XmlAttribute] public DistinguishedFolderIdNameType Id;
    }

    /// <summary>
    /// Only ten folder names are defined here, while EWS defines many more, such as msgfolderroot
    /// and root.
    /// </summary>
    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType { calendar, contacts, deleteditems, drafts, inbox, journal, notes, outbox, sentitems, tasks }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute] public int MaxEntriesReturned;
        [XmlIgnore] public bool MaxEntriesReturnedSpecified;
        [XmlAttribute] public DateTime StartDate;
        [XmlAttribute] public DateTime EndDate;
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages = new();
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items = [];
    }

    [XmlType(Namespace = Namespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string? MessageText;
        /// <summary>
        /// ResponseCode is a plain string here, while in EWS it is an enumeration with values such
        /// as NoError.
        /// </summary>
        public string? ResponseCode;
        [XmlAttribute] public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType? RootFolder;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object? Item;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[]? Items;
    }

    [XmlType(Namespace = Namespaces.Types)]
    [XmlInclude(typeof(CalendarItemType))]
    public class ItemType
    {
        public ItemIdType ItemId = new();
        public string? Subject;
        [XmlArrayItem("String")] public string[]? Categories;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute] public string? Id;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
        /// <summary>
        /// There are no StartSpecified-style flags, so Start, End and IsAllDayEvent are always
        /// serialized, unlike svcutil output for optional schema elements.
        /// </summary>
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string? Location;
    }
}
