using System;
namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Defines information in a notification kept at SESU.
    /// </summary>
    public interface ISesuNotification
    {
        /// <summary>
        /// Gets the title that the notification is known by.
        /// </summary>
        /// <remarks>
        /// The title is always available regardless of language used. It must be shown somehow.
        /// </remarks>
        string Title { get; }

        /// <summary>
        /// Gets the Code of the Product this notification should be displayed on.
        /// </summary>
        string ProductCode { get; }

        /// <summary>
        /// Gets the name of the Product this notification should be displayed on.
        /// </summary>
        string ProductName { get; }

        /// <summary>
        /// Gets the display name of the Product this notification should be displayed on.
        /// </summary>
        string ProductDisplayName { get; }

        /// <summary>
        /// Gets the version of the Product this notification should be displayed on.
        /// </summary>
        string ProductVersion { get; }

        /// <summary>
        /// Unique identifier of the notification
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Gets the description of the notification.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the type of security for this Update.
        /// </summary>
        /// <remarks>
        /// Only signed files are checked with the file OS methods
        /// </remarks>
        SecurityType SecurityType { get; }

        /// <summary>
        /// Gets the date when the file was published.
        /// </summary>
        DateTime AvailabilityDate { get; }

        /// <summary>
        /// Gets the URL address of the additional help material for this notification
        /// </summary>
        string AdditionalInfoAddress { get; }

        /// <summary>
        /// Gets the Uri to the URL addres of the additional help material for this notification
        /// </summary>
        Uri AdditionalInfoUri {  get; }

        /// <summary>
        /// System View of Severity for this particular fix .
        /// </summary>
        SeverityType Severity { get; }
    }
}
