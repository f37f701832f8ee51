/*
 * Lists three messaging entity permission levels: Listen, Send and Manage.
 */
namespace Landedex.Services
{
    public enum MessagingEntityPermission
    {
        Listen,
        Send,
        Manage
    }
}
