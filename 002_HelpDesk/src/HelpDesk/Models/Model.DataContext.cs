/*
 * Enumerations that pick which tickets or users a list shows; ListMode starts at 0, UserListMode
 * at 1.
 */
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
    public enum ListMode { Unanswered = 0, Unclosed = 1, AssignedToUser = 2, SubmittedByUser = 3, ShowAll = 4, StarredPage = 5 }
    public enum UserListMode { All = 1, TechsOnly = 2, AdminsOnly = 3, ShowDisabled = 4 }
}
