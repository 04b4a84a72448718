/*
 * Fetches calendar entries for one mailbox between two dates with a SOAP FindItem call. The public
 * method builds a WCF client with username and password credentials and a calendar view bounded by
 * from and to, then hands both to the private overload. That overload wraps the view in a FindItem
 * request against a distinguished folder, sends it synchronously, and turns one response message
 * into a sequence of calendar items or an exception.
 */
using Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
	public static IEnumerable<CalendarItemType> GetCalendarItems( string username, string password, DateTime from, DateTime to )
	{
		System.Uri endpoint = new ( ResourceStrings.GetString(33318) );
		// Security mode and client credential type are both enum values cast from table entry 2,
		// so changing that entry changes both settings together.
		BasicHttpBinding binding = new()
		{
			Security =
			{
				Mode = ( BasicHttpSecurityMode )NumberTables.GetInt(2),
				Transport =
				{
					ClientCredentialType = ( HttpClientCredentialType )NumberTables.GetInt(2)
				}
			}
		};
		EndpointAddress address = new (endpoint);
		ExchangeServicePortTypeClient client = new ( binding, address );
		client.ClientCredentials.UserName.UserName = username;
		client.ClientCredentials.UserName.Password = password;
		// The generated proxy only sends MaxEntriesReturned when MaxEntriesReturnedSpecified is
		// true, which here holds whenever table entry 2 is nonzero.
		CalendarViewType calendarView = new ()
		{
			StartDate = from,
			EndDate = to,
			MaxEntriesReturned = NumberTables.GetInt(14),
			MaxEntriesReturnedSpecified = NumberTables.GetInt(2) != 0
		};
		return GetCalendarItems( client, calendarView );
	}

	private static IEnumerable<CalendarItemType> GetCalendarItems( ExchangeServicePortTypeClient client, CalendarViewType calendarView )
	{
		FindItemType findItemType = new ()
		{
			Traversal =( ItemQueryTraversalType )NumberTables.GetInt(3),
			ItemShape = new ItemResponseShapeType()
			{
				BaseShape = ( DefaultShapeNamesType )NumberTables.GetInt(8)
			},
			ParentFolderIds = new DistinguishedFolderIdType[ NumberTables.GetInt(2) ],
			Item = calendarView
		};
		findItemType.ParentFolderIds[ NumberTables.GetInt(3) ] = new DistinguishedFolderIdType
		{
			Id = ( DistinguishedFolderIdNameType )NumberTables.GetInt(3)
		};

		FindItemResponse findItemResponse = client.FindItem( new FindItemRequest( null, null, null, null, (DateTimePrecisionType)NumberTables.GetInt(3), null, findItemType ) );
		// A non-success response class becomes a plain Exception whose message is formatted from a
		// resource string with the response code and message text.
		if ( findItemResponse.FindItemResponse1.ResponseMessages.Items[NumberTables.GetInt(3)].ResponseClass != ResponseClassType.Success )
		{
       throw new Exception( string.Format( ResourceStrings.GetString(33206), findItemResponse.FindItemResponse1
				.ResponseMessages.Items[NumberTables.GetInt(3)].ResponseCode, findItemResponse.FindItemResponse1.ResponseMessages
				.Items[NumberTables.GetInt(3)].MessageText ) );
		}
    ArrayOfRealItemsType item = ( ArrayOfRealItemsType )( ( FindItemResponseMessageType )findItemResponse.FindItemResponse1.ResponseMessages.Items[NumberTables.GetInt(3)] ).RootFolder.Item;
		// Cast is lazy, so an element that is not a CalendarItemType throws InvalidCastException
		// only when the caller enumerates the result.
		return ( item.Items == null ? 0 : 1 ) == 0 ? new CalendarItemType[ NumberTables.GetInt(3) ] : item.Items.Cast<CalendarItemType>();
	}
}
