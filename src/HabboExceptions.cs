/*
 * Defines the library's exception types, one per rejected operation or state, such as acting while
 * logged out or disconnected, or naming a group or user that does not exist. Each type sets its
 * fixed text in a public readonly field named Message and calls the parameterless base
 * constructor.
 */
using System;

namespace Habbo
{
    public class NotLoggedInException : Exception
    {
        /// <summary>
        /// The Message field is a new member, so its text is read through a NotLoggedInException
        /// reference; through an Exception reference, Message is the inherited property, which gets
        /// no text from base().
        /// </summary>
        public readonly string Message = "You cannot do this while logged out.";
        public NotLoggedInException() : base() { }
    }
    public class AlreadyLoggedInException : Exception
    {
        public readonly string Message = "You cannot do this while already logged in.";
        public AlreadyLoggedInException() : base() { }
    }
    public class AlreadyConnectedException : Exception
    {
        public readonly string Message = "You cannot do this while already connected.";
        public AlreadyConnectedException() : base() { }
    }
    public class NotConnectedException : Exception
    {
        public readonly string Message = "You cannot do this while not connected.";
        public NotConnectedException() : base() { }
    }
    /// <summary>
    /// Raised where the current ConnectionType value does not permit the action.
    /// </summary>
    public class InvalidConnectionTypeException : Exception
    {
        public readonly string Message = "You cannot do that with the current ConnectionType.";
        public InvalidConnectionTypeException() : base() { }
    }
    public class GroupNonexistantException : Exception
    {
        public readonly string Message = "The specified group does not exist.";
        public GroupNonexistantException() : base() { }
    }
    public class GroupAlreadyAMemberException : Exception
    {
        public readonly string Message = "You are already a member of the specified group.";
        public GroupAlreadyAMemberException() : base() { }
    }
    public class GroupNotAMemberException : Exception
    {
        public readonly string Message = "You are not a member of the specified group.";
        public GroupNotAMemberException() : base() { }
    }
    public class UserNonExistantException : Exception
    {
        public readonly string Message = "The speicifed user does not exist.";
        public UserNonExistantException() : base() { }
    }
    public class ActionNotAllowedException : Exception
    {
        public readonly string Message = "You do not have sufficient rights to perform that action.";
        public ActionNotAllowedException() : base() { }
    }
}
