/*
 * Holds a notification whose state lives both in typed fields and in the attributes and EV_EXT
 * child elements of an NGCEVENT element inside a private XmlDocument. Programmatic constructors
 * start from a "Notif" template built by NgcEventFactory and fill it through property setters. The
 * string constructors parse XML, check the Type and identifier attributes, and read the fields
 * back. Dates, identifiers and user name write through to attributes at once. Creator, code and
 * info arrays are only marked stale by flags and are pushed into the XML by _UpdateXml when ToXml
 * runs, or in part when Comments is read. Equality and hashing use the creator Id plus
 * CreatorNotifId.
 */
using Cyravo.Ngv.Traqueur;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Cyravo.CymeVo
{
	/// <summary>
	/// Notification routed by "CymeVo", backed by an NGCEVENT XML document.
	/// </summary>
	/// <remarks>
	/// Parse is done from an XML string representation
	/// </remarks>
    public class Notif : INotif, INgcEvent, IXmlable, IRoutingStamp, IComparable<INotif>, IEquatable<INotif>
    {
        #region Fields

        // LUID
        static IUidGenerator _DefaultUidGenerator = new NotifFactory._LocalUidGenerator();

        // Prefixes for Comments
        static readonly string _NotifInfoPrefix = "NOTIFINFO: ";
        /// <summary>
        /// GatherComments prepends these prefixes and ScatterComments strips them, so a round trip
        /// needs both to use the same text. For example, info "x" is stored as the comment
        /// "NOTIFINFO: x".
        /// </summary>
        static readonly string _NotifCodeInfoPrefix = "NOTIFCODEINFO: ";

        // Enveloppe
        DateTimeOffset _Date;
        /// <summary>
        /// SentAt and ReceivedAt use DateTimeOffset.MinValue for "not set": the XML constructors
        /// assign it when parsing fails, and ServerAdvance returns zero when either one holds it.
        /// </summary>
        DateTimeOffset _SentAt;
        DateTimeOffset _ReceivedAt;

        /// <summary>
        /// The info strings are not stored as attributes; GatherComments writes them out as
        /// prefixed EV_EXT comments.
        /// </summary>
        INotifCode _NotifCode;
        string[] _NotifInfos;

        /// <summary>
        /// The creator's Id together with _CreatorNotifId is the identity that Equals and
        /// GetHashCode compare.
        /// </summary>
        INotifCreator _Creator;
        string _CreatorNotifId;

        /// <summary>
        /// Id of the creator and notif this one answers; the constructors set them together with
        /// the origin pair.
        /// </summary>
        string _ParentId;
        string _ParentNotifId;

        /// <summary>
        /// First notif of the answer chain; the constructor that takes innerNotif copies it from
        /// the parent, or uses the parent itself when the parent has no origin.
        /// </summary>
        string _OriginId;
        string _OriginNotifId;

        // XML
        XmlDocument _Doc;
        /// <summary>
        /// NGCEVENT element that is a child of the document element; GetValue, SetValue, Comments
        /// and Names do nothing with it when it is null.
        /// </summary>
        XmlElement _Event;

        // notifCodeInfos
        string[] _NotifCodeInfos = null;
        /// <summary>
        /// Comments with neither prefix; they are kept so that GatherComments writes them back
        /// unchanged next to the info comments.
        /// </summary>
        List<string> _OtherComments;

        /// <summary>
        /// A false flag means the typed field is newer than the XML. ExportCreator, ExportNotifCode
        /// and GatherComments read these flags, and _UpdateXml runs all three.
        /// </summary>
        bool _IsXmlCommentUpToDate;
        bool _IsXmlCreatorUpToDate;
        bool _IsXmlNotifCodeUpToDate;

        string _UserName;

        /// <summary>
        /// Added to ServerAdvance; every constructor sets it to zero.
        /// </summary>
        TimeSpan _NetworkOffset = TimeSpan.Zero;

        /// <summary>
        /// The hash is computed on the first GetHashCode call and returned from this cache
        /// afterwards.
        /// </summary>
        bool _IsHashCodeCached;
        int _CachedHashCode;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the properties.
        /// </summary>
        private Notif()
        {
            // Base for the programmatic constructors: it gives each instance its own document
            // built from the template, which the property setters then edit.
            this._NetworkOffset = TimeSpan.Zero;

            // Fills the XML document.
            var fact = new NgcEventFactory();
            // The template event's XML is loaded into a new document, so SetValue calls change
            // only this instance's copy.
            var evt = fact.CreateFromType("Notif");
            this._Doc = new XmlDocument();
            this._Doc.LoadXml(evt.ToXml());
            // The relative path finds NGCEVENT only as a direct child of the document element, not
            // as the root itself.
            this._Event = this._Doc.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;

            // All flags start false, so the first ToXml exports creator, code and comments even
            // when the setters found nothing to change.
            this._IsXmlCommentUpToDate = false;
            this._IsXmlCreatorUpToDate = false;
            this._IsXmlNotifCodeUpToDate = false;
        }

        /// <summary>
        ///     Notif constructor for initiating a "routing source"         ///
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode)
            : this(creator, notifCode, null, null, Notif._DefaultUidGenerator)
        {
        }

        /// <summary>
        /// Notif constructor for initiating a "routing source"
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos)
            : this(creator, notifCode, notifInfos, null, Notif._DefaultUidGenerator)
        {
        }

        /// <summary>
        /// Notif constructor from a NotifRow
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode, INotifRow notifRow)
            : this()
        {
            // Setters are used rather than fields so that the changed values are also written into
            // the template attributes.
            this.Date = notifRow.Date;
            this.SentAt = notifRow.SentAt;
            this.ReceivedAt = notifRow.ReceivedAt;

            this.Creator = creator;
            this.NotifCode = notifCode;

            this.CreatorNotifId = notifRow.CreatorNotifId;
            this.OriginId = notifRow.OriginId;
            // The parent and origin ids are copied only when the row has an origin. The
            // OriginNotifId setter throws on null or empty, so a row with an OriginId but no
            // OriginNotifId fails here.
            if (!String.IsNullOrEmpty(this.OriginId))
            {
                this.OriginNotifId = notifRow.OriginNotifId;
                this.ParentId = notifRow.ParentId;
                this.ParentNotifId = notifRow.ParentNotifId;
            }

            // Assigned to the field rather than through Infos; the comment flag is still false
            // from the private constructor, so the infos are exported on the first ToXml.
            this._NotifInfos = notifRow.Infos;
        }

        /// <summary>
        /// Notif constructor for initiating a "routing source"
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode, IUidGenerator uidGenerator)
            : this(creator, notifCode, null, null, uidGenerator)
        {
        }

        /// <summary>
        ///     Notif contructor from an xml string.    ///
        /// </summary>
        public Notif(string xmlEv, INotifCode notifCode, INotifCreator creator)
        {
            this._NetworkOffset = TimeSpan.Zero;

            this._Doc = new XmlDocument();
            // LoadXml throws on text that is not well-formed XML, before any field is set.
            this._Doc.LoadXml(xmlEv);
            this._Event = this._Doc.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;

            // Rejects events of any other Type; a missing Type attribute yields null here, which
            // also fails the test.
            if (this.GetValue("Type") != "Notif")
            {
                throw new ArgumentException(String.Format("Cannot build Notif from INgcEvent of Type {0}", this.GetValue("Type")));
            }

            // Date is required: Parse throws when the attribute is missing or unreadable. SentAt
            // and ReceivedAt below are optional and fall back to MinValue.
            this._Date = DateTimeOffset.Parse(this.GetValue("Date"));
            if (!DateTimeOffset.TryParse(this.GetValue("SentAt"), out this._SentAt))
            {
                this._SentAt = DateTimeOffset.MinValue;
            }
            if (!DateTimeOffset.TryParse(this.GetValue("ReceivedAt"), out this._ReceivedAt))
            {
                this._ReceivedAt = DateTimeOffset.MinValue;
            }

            // GetValue returns null for absent attributes; here CreatorNotifId is not checked,
            // unlike the factory constructor.
            this._CreatorNotifId = this.GetValue("CreatorNotifId");
            this._ParentId = this.GetValue("ParentId");
            this._ParentNotifId = this.GetValue("ParentNotifId");
            this._OriginId = this.GetValue("OriginId");
            this._OriginNotifId = this.GetValue("OriginNotifId");

            // vérification parentId&NotifId et originId&NotifId
            if (!String.IsNullOrEmpty(this._ParentId) || !String.IsNullOrEmpty(this._OriginId))
            {
                if (String.IsNullOrEmpty(this._ParentId))
                {
                    // The four chain ids are all-or-nothing: once ParentId or OriginId is present,
                    // all four must be non-empty. For example ParentId="A" with no OriginId passes
                    // the first two checks and throws "OriginId not valid".
                    throw new ArgumentOutOfRangeException("ParentId not valid");
                }
                if (String.IsNullOrEmpty(this._ParentNotifId))
                {
                    throw new ArgumentOutOfRangeException("ParentNotifId not valid");
                }
                if (String.IsNullOrEmpty(this._OriginId))
                {
                    throw new ArgumentOutOfRangeException("OriginId not valid");
                }
                if (String.IsNullOrEmpty(this._OriginNotifId))
                {
                    throw new ArgumentOutOfRangeException("OriginNotifId not valid");
                }
            }

            // Read straight into the field, so the attribute in the document is left as parsed.
            this._UserName = this.GetValue("UserName");
            // Must be true before ScatterComments. That method reads Comments, whose getter calls
            // GatherComments; with the flag false, GatherComments would rebuild the comments from
            // the still-empty fields and erase the parsed EV_EXT elements.
            this._IsXmlCommentUpToDate = true;
            this.ScatterComments();

            // Initialize values from args
            this._NotifCode = notifCode;
            // The code is treated as already present in the XML, so its attributes keep their
            // parsed values. The creator flag is false, so the next ToXml rewrites the creator
            // attributes from the given object.
            this._IsXmlNotifCodeUpToDate = true;

            this._Creator = creator;
            this._IsXmlCreatorUpToDate = false;
        }

        /// <summary>
        ///     Notif contructor from an xml string, using the given INotifCodeFactory and INotifCreatorFactory ///
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="xmlEv"/> does not contain an INgcEvent of type "Notif"</exception>
        /// <exception cref="ArgumentOutOfRangeException">an identifier field is not valid</exception>
        public Notif(string xmlEv, INotifCodeFactory notifCodeFactory, INotifCreatorFactory notifCreatorFactory)
        {
            this._NetworkOffset = TimeSpan.Zero;

            this._Doc = new XmlDocument();
            this._Doc.LoadXml(xmlEv);
            this._Event = this._Doc.DocumentElement.SelectSingleNode("./NGCEVENT") as XmlElement;

            if (this.GetValue("Type") != "Notif")
            {
                throw new ArgumentException(String.Format("Cannot build Notif from INgcEvent of Type {0}", this.GetValue("Type")));
            }

            this._Date = DateTimeOffset.Parse(this.GetValue("Date"));
            if (!DateTimeOffset.TryParse(this.GetValue("SentAt"), out this._SentAt))
            {
                this._SentAt = DateTimeOffset.MinValue;
            }
            if (!DateTimeOffset.TryParse(this.GetValue("ReceivedAt"), out this._ReceivedAt))
            {
                this._ReceivedAt = DateTimeOffset.MinValue;
            }

            this._CreatorNotifId = this.GetValue("CreatorNotifId");
            // This variant requires a CreatorNotifId, because it is half of the identity used by
            // Equals and GetHashCode.
            if (String.IsNullOrEmpty(this._CreatorNotifId))
            {
                throw new ArgumentOutOfRangeException("CreatorNotifId not valid");
            }
            this._ParentId = this.GetValue("ParentId");
            this._ParentNotifId = this.GetValue("ParentNotifId");
            this._OriginId = this.GetValue("OriginId");
            this._OriginNotifId = this.GetValue("OriginNotifId");

            // vérification parentId&NotifId et originId&NotifId
            if (!String.IsNullOrEmpty(this._ParentId) || !String.IsNullOrEmpty(this._OriginId))
            {
                if (String.IsNullOrEmpty(this._ParentId))
                {
                    throw new ArgumentOutOfRangeException("ParentId not valid");
                }
                if (String.IsNullOrEmpty(this._ParentNotifId))
                {
                    throw new ArgumentOutOfRangeException("ParentNotifId not valid");
                }
                if (String.IsNullOrEmpty(this._OriginId))
                {
                    throw new ArgumentOutOfRangeException("OriginId not valid");
                }
                if (String.IsNullOrEmpty(this._OriginNotifId))
                {
                    throw new ArgumentOutOfRangeException("OriginNotifId not valid");
                }
            }

            this._IsXmlCommentUpToDate = true;
            this.ScatterComments();

            // Initialize values
            string serialNumber = this.GetValue("SerialNumber");
            string creatorClass = this.GetValue("CreatorClass");
            string creatorSubClass = this.GetValue("CreatorSubClass");
            string machineName = this.GetValue("MachineName");
            this._Creator = notifCreatorFactory.Create(machineName, creatorClass, creatorSubClass, serialNumber);

            string notifCode = this.GetValue("NotifCode");
            // Relies on ScatterComments having already filled _NotifCodeInfos from the
            // NOTIFCODEINFO comments, so it must stay after that call.
            this._NotifCode = notifCodeFactory.Create(notifCode, creatorClass, this._NotifCodeInfos);

            // The creator and code flags keep their default false, so the next ToXml rewrites
            // those attributes from the objects the factories returned.
            this._UserName = this.GetValue("UserName");
        }

        /// <summary>
        /// Builds a Notif from an XmlElement
        /// </summary>
        /// <param name="elem">                 The XmlElement is expected to define a valid "NGCEVENT" element with
        ///                                     atrribues Type="Notif" and identifiers.</param>
        /// <param name="notifCodeFactory">     Provides INotifCode instances.</param>
        /// <param name="notifCreatorFactory">  Provides INotifCreator instances.</param>
        /// <exception cref="NotImplementedException">Due to the fact that we need to create a new document.</exception>
        public Notif(XmlElement elem, INotifCodeFactory notifCodeFactory, INotifCreatorFactory notifCreatorFactory)
        {
            this._NetworkOffset = TimeSpan.Zero;
            // This constructor always throws; only a complete XML string can be parsed into a
            // Notif.
            throw new NotImplementedException("<Notif/>: Cannot build Notif from XmlElement; whole XmlDocument is required");
        }

        /// <summary>
        ///     Notif constructor for initiating a message that provokes an answer  ///
        /// </summary>
        /// <remarks>
        /// UID Date SentAt ReceivedAt Comments are for self
        /// NotifCode and NotifInfos are those of the destination
        /// </remarks>
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, INotif innerNotif)
            : this(creator, notifCode, notifInfos, innerNotif, Notif._DefaultUidGenerator)
        {
        }

        /// <summary>
        ///     Notif constructor for initiating a message that provokes an answer  ///
        /// </summary>
        /// <remarks>
        /// UID Date SentAt ReceivedAt Comments are for self
        /// NotifCode and NotifInfos are those of the destination
        /// </remarks>
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, IUidGenerator uidGenerator)
            : this(creator, notifCode, notifInfos, null, uidGenerator)
        {
        }

        // CreatorNotifId necessaire en standard
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, string creatorNotifId)
            : this(creator, notifCode, notifInfos, null, Notif._DefaultUidGenerator)
        {
            // Replaces the id generated by the chained constructor; the setter throws on null or
            // empty.
            this.CreatorNotifId = creatorNotifId;
        }

        /// <summary>
        ///     Notif constructor for initiating a message that provokes an answer  ///
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, INotif innerNotif, IUidGenerator uidGenerator)
            : this()
        {
            // A new notif gets the current time and unset transmission times. The fields start at
            // default DateTimeOffset, which equals MinValue, so the two MinValue assignments write
            // nothing and those attributes keep the template's values.
            this.Date = DateTimeOffset.Now;
            this.SentAt = DateTimeOffset.MinValue;
            this.ReceivedAt = DateTimeOffset.MinValue;

            this.Creator = creator;
            this.NotifCode = notifCode;

            // Each new notif gets a fresh id from the generator, which, with the creator Id,
            // identifies it.
            this.CreatorNotifId = uidGenerator.GetNewUId();
            // The chain is built from innerNotif. For example, A has no origin; B built with inner
            // A gets Parent=A and Origin=A; C built with inner B gets Parent=B and Origin=A,
            // keeping the first link.
            if (innerNotif != null)
            {
                this.ParentId = innerNotif.Creator.Id;
                this.ParentNotifId = innerNotif.CreatorNotifId;
                // A parent with no origin (null, or empty as parsed from XML) is itself the start
                // of the chain.
                if (String.IsNullOrEmpty(innerNotif.OriginId))
                {
                    this.OriginId = this.ParentId;
                    this.OriginNotifId = this.ParentNotifId;
                }
                else
                {
                    this.OriginId = innerNotif.OriginId;
                    this.OriginNotifId = innerNotif.OriginNotifId;
                }
            }

            this._NotifInfos = notifInfos;
        }

        /// <summary>
        ///     Notif constructor for initiating an answer to a message    ///
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, INotifCreator originId, string originNotifId)
            : this(creator, notifCode, notifInfos, originId, originNotifId, Notif._DefaultUidGenerator)
        {
        }

        // CreatorNotifId et userName necessaire en standard
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, string creatorNotifId, string userName)
            : this(creator, notifCode, notifInfos, null, Notif._DefaultUidGenerator)
        {
            // The chained constructor has already generated an id; it is replaced here, and the
            // user name is written to its attribute.
            this.CreatorNotifId = creatorNotifId;
            this.UserName = userName;
        }

        /// <summary>
        ///     Notif constructor for initiating an answer to a message    ///
        /// </summary>
        public Notif(INotifCreator creator, INotifCode notifCode, string[] notifInfos, INotifCreator originId, string originNotifId, IUidGenerator uidGenerator)
            : this()
        {
            // Same timestamp handling as the answer-chain constructor: the MinValue assignments
            // match the field defaults and leave the attributes untouched.
            this.Date = DateTimeOffset.Now;
            this.SentAt = DateTimeOffset.MinValue;
            this.ReceivedAt = DateTimeOffset.MinValue;

            this.Creator = creator;
            this.CreatorNotifId = uidGenerator.GetNewUId();

            this.NotifCode = notifCode;
            this._NotifInfos = notifInfos;

            // When an origin creator is given, parent and origin both point to it with the same
            // notif id, so the answer is one hop from its origin. A null or empty originNotifId
            // makes the OriginNotifId setter throw.
            if (originId != null)
            {
                this.OriginId = originId.Id;
                this.ParentId = originId.Id;
                this.OriginNotifId = originNotifId;
                this.ParentNotifId = originNotifId;
            }
        }
        #endregion

        #region Xml Manipulation
        /// <summary>
        /// Copy each property in the associated node in xml tree
        /// </summary>
        private void _UpdateXml()
        {
            // Order matters: both exports write CreatorClass, so when both run, the notif code's
            // CreatorClass overwrites the creator's.
            this.ExportCreator();
            this.ExportNotifCode();
            this.GatherComments();
        }

        #endregion

        #region IComparable Members

        public int CompareTo(INotif other)
        {
            // Orders only by ReceivedAt, so two different notifs received at the same instant
            // compare as 0 even when Equals is false; a null other throws NullReferenceException.
            return this.ReceivedAt.CompareTo(other.ReceivedAt);
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
        public bool Equals(INotif other)
        {
            //Creator->Id is the lowest unit of routing
            return this.Creator.Id == other.Creator.Id &&
                   this.CreatorNotifId == other.CreatorNotifId;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Export the value of the Creator into the XmlDocument.
        /// </summary>
        private void ExportCreator()
        {
            // Writes the five creator attributes only when the creator has changed since the last
            // export. SetValue updates existing attributes only, so the document must already
            // carry them.
            if (!this._IsXmlCreatorUpToDate)
            {
                this.SetValue("MachineName", this.Creator.Host);
                this.SetValue("SerialNumber", this.Creator.SerialNumber);
                this.SetValue("CreatorClass", this.Creator.Class);
                this.SetValue("CreatorSubClass", this.Creator.SubClass);
                this.SetValue("CreatorId", this.Creator.Id);

                this._IsXmlCreatorUpToDate = true;
            }
        }

        /// <summary>
        /// Export the value of the NotifCode into the XmlDocument.
        /// </summary>
        private void ExportNotifCode()
        {
            if (!this._IsXmlNotifCodeUpToDate)
            {
                // Writes the code and its creator class into existing attributes; ExportCreator
                // runs first in _UpdateXml, so this CreatorClass value is the one kept.
                this.SetValue("NotifCode", this.NotifCode.Code);
                this.SetValue("CreatorClass", this.NotifCode.CreatorClass);

                this._IsXmlCreatorUpToDate = true;
            }
        }

        /// <summary>
        /// Export the value of the comments into the XmlDocument.
        /// </summary>
        private void GatherComments()
        {
            if (!this._IsXmlCommentUpToDate)
            {
                // Comments are rebuilt in a fixed order: infos, then code infos, then other
                // comments. For example, infos ["a"], code infos ["b"] and other ["c"] give
                // "NOTIFINFO: a", "NOTIFCODEINFO: b", "c".
                ArrayList comments = new System.Collections.ArrayList();
                if (this._NotifInfos != null)
                {
                    foreach (string c in this._NotifInfos)
                    {
                        comments.Add(Notif._NotifInfoPrefix + c);
                    }
                }

                if (this._NotifCodeInfos != null)
                {
                    foreach (string c in this._NotifCodeInfos)
                    {
                        comments.Add(Notif._NotifCodeInfoPrefix + c);
                    }
                }

                if (this._OtherComments != null)
                {
                    foreach (string c in this._OtherComments)
                    {
                        comments.Add(c);
                    }
                }

                // An empty list is passed as null; either way the Comments setter first removes
                // every existing EV_EXT element.
                if (comments.Count > 0)
                {
                    // The Comments setter writes the elements and then calls ScatterComments,
                    // which rebuilds the three fields from what was written; empty strings are
                    // dropped on the way.
                    this.Comments = comments;
                }
                else
                {
                    this.Comments = null;
                }
                this._IsXmlCommentUpToDate = true;
            }
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current INotif.</returns>
        public override int GetHashCode()
        {
            // Uses the same two values as Equals, so equal notifs hash alike. With hash codes h1
            // and h2 the result is (17*23 + h1)*23 + h2, which is 8993 + 23*h1 + h2, wrapping on
            // overflow.
            if (!this._IsHashCodeCached)
            {
                unchecked // Overflow is fine, just wrap
                {
                    int hash = 17;
                    hash = hash * 23 + this.Creator.Id.GetHashCode();
                    hash = hash * 23 + this.CreatorNotifId.GetHashCode();
                    this._CachedHashCode = hash;
                    this._IsHashCodeCached = true;
                }
            }
            return this._CachedHashCode;
        }

        /// <summary>
        /// Get the Value of an attribute of the NGCEVENT node that matches a key.
        /// </summary>
        public string GetValue(string key)
        {
            // Returns null for an empty key, a missing event element or a missing attribute;
            // callers test with IsNullOrEmpty, so an absent attribute and an empty one are treated
            // the same.
            string value = null;
            if (!String.IsNullOrEmpty(key) && this._Event != null)
            {
                XmlAttribute att = this._Event.GetAttributeNode(key);
                if (att != null) value = att.Value;
            }
            return value;
        }

        /// <summary>
        /// Splits the EV_EXT comments back into infos, code infos and other comments by prefix, the
        /// reverse of GatherComments. Strings with nothing after the prefix are dropped, so
        /// "NOTIFINFO: " alone is lost.
        /// </summary>
        private void ScatterComments()
        {
            List<string> notifInfos = new System.Collections.Generic.List<string>();
            List<string> notifCodeInfos = new System.Collections.Generic.List<string>();
            this._OtherComments = new System.Collections.Generic.List<string>();

            foreach (string comment in this.Comments)
            {
                if (comment.StartsWith(Notif._NotifCodeInfoPrefix))
                {
                    string c = comment.Substring(Notif._NotifCodeInfoPrefix.Length);
                    if (!String.IsNullOrEmpty(c)) notifCodeInfos.Add(c);
                }
                else if (comment.StartsWith(Notif._NotifInfoPrefix))
                {
                    string c = comment.Substring(Notif._NotifInfoPrefix.Length);
                    if (!String.IsNullOrEmpty(c)) notifInfos.Add(c);
                }
                else
                {
                    if (!String.IsNullOrEmpty(comment)) this._OtherComments.Add(comment);
                }
            }

            // An empty result is stored as null, not as an empty array, matching the null checks
            // in GatherComments; _OtherComments is instead always a list after this runs.
            if (notifInfos.Count > 0)
            {
                this._NotifInfos = notifInfos.ToArray();
            }
            else
            {
                this._NotifInfos = null;
            }

            if (notifCodeInfos.Count > 0)
            {
                this._NotifCodeInfos = notifCodeInfos.ToArray();
            }
            else
            {
                this._NotifCodeInfos = null;
            }
        }

        /// <summary>
        /// Sets the attributes refered in args list at the current node.
        /// </summary>
        public bool SetValue(string key, string valeur)
        {
            // Updates an existing attribute and returns true. It returns false when the attribute
            // is absent and never creates it. It also returns true, doing nothing, when the key is
            // empty or there is no event element.
            var done = true;
            if (String.IsNullOrEmpty(key) || this._Event == null)
            {
                return done;
            }

            XmlAttribute att = this._Event.GetAttributeNode(key);
            if (att != null)
            {
                att.Value = valeur;
                return done;
            }
            return false;
        }

        #endregion

        #region Xml Conversion

        public string ToXml()
        {
            // Flushes stale creator, code and comments first; the string returned is the whole
            // document, including the root that wraps NGCEVENT.
            this._UpdateXml();
            return this._Doc.OuterXml;
        }

        public XmlElement ToXml(XmlElement parentElem)
        {
            XmlElement notifElem = null;

            this._UpdateXml();

            // Retrieve notifElem from _Doc, may need importing it
            notifElem = this._Doc.DocumentElement.SelectSingleNode("//NGCEVENT[@Type='Notif']") as XmlElement;
            if (notifElem == null) return notifElem;

            XmlDocument parentDoc = parentElem.OwnerDocument;
            // For another document the element is deep-imported as a detached copy, which is
            // appended and does not follow later changes to this Notif. A parentElem in this same
            // document gets the original element back, which already has a parent and is not
            // moved.
            if (parentDoc != this._Doc)
                notifElem = parentDoc.ImportNode(notifElem, true) as XmlElement;

            // Now that we have a "valid" notifElem, attach it if it has no parent yet
            if (notifElem.ParentNode == null)
                parentElem.AppendChild(notifElem);

            return notifElem;
        }
        #endregion

        #region Properties

        public DateTimeOffset Date
        {
            get
            {
                return this._Date;
            }
            private set
            {
                if (value != this._Date)
                {
                    this._Date = value;
                    // The round-trip "o" format with the invariant culture is what
                    // DateTimeOffset.Parse in the XML constructors reads back. Nothing is written
                    // when the value is unchanged.
                    this.SetValue("Date", this._Date.ToString("o", CultureInfo.InvariantCulture));
                }
            }
        }

        public INotifCreator Creator
        {
            get { return this._Creator; }
            private set
            {
                // Only marks the XML stale; the creator attributes are written on the next ToXml.
                // A null on either side counts as a change.
                if (this._Creator == null || value == null || !value.Equals(this._Creator))
                {
                    this._Creator = value;
                    this._IsXmlCreatorUpToDate = false;
                }
            }
        }

        public string CreatorNotifId
        {
            get
            {
                return this._CreatorNotifId;
            }
            set
            {
                // Public and validated: null and empty both throw ArgumentNullException. A changed
                // value is written to the attribute at once.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("CreatorNotifId must be a valid Id.");
                }

                if (value != this._CreatorNotifId)
                {
                    this._CreatorNotifId = value;
                    this.SetValue("CreatorNotifId", value);
                }
            }
        }

        public string OriginId
        {
            get { return this._OriginId; }
            private set
            {
                if (value != this._OriginId)
                {
                    this._OriginId = value;
                    this.SetValue("OriginId", value);
                }
            }
        }

        public string OriginNotifId
        {
            get { return this._OriginNotifId; }
            private set
            {
                // Null or empty is rejected, which is why the constructors assign it only when
                // they have a chain id.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("OriginNotifId must be a valid Id.");
                }

                if (value != this._OriginNotifId)
                {
                    this._OriginNotifId = value;
                    this.SetValue("OriginNotifId", value);
                }
            }
        }

        public string ParentId
        {
            get { return this._ParentId; }
            private set
            {
                if (value != this._ParentId)
                {
                    this._ParentId = value;
                    this.SetValue("ParentId", value);
                }
            }
        }

        public string ParentNotifId
        {
            get { return this._ParentNotifId; }
            private set
            {
                if (value != this._ParentNotifId)
                {
                    this._ParentNotifId = value;
                    this.SetValue("ParentNotifId", value);
                }
            }
        }

        public INotifCode NotifCode
        {
            get { return this._NotifCode; }
            private set
            {
                // Like Creator, it only marks the code stale; ExportNotifCode writes it on the
                // next ToXml.
                if (this._NotifCode == null || value == null || !value.Equals(this._NotifCode))
                {
                    this._NotifCode = value;
                    this._IsXmlNotifCodeUpToDate = false;
                }
            }
        }

        public string[] Infos
        {
            get { return this._NotifInfos; }
            private set
            {
                // Always marks the comments stale, even for the same array; they are rewritten on
                // the next ToXml or Comments read.
                this._NotifInfos = value;
                this._IsXmlCommentUpToDate = false;
            }
        }

        public string UserName
        {
            get { return this._UserName; }
            private set
            {
                if (value != this._UserName)
                {
                    this._UserName = value;
                    this.SetValue("UserName", value);
                }
            }
        }

        public ArrayList Comments
        {
            get
            {
                // Flushes pending info changes into the EV_EXT elements first, so the list below
                // reflects the current fields.
                GatherComments();

                ArrayList comments = new ArrayList();
                if (this._Event != null)
                {
                    // Any exception while reading is swallowed and the comments collected so far
                    // are returned; elements with an empty Comment attribute are skipped.
                    try
                    {
                        foreach (XmlElement comment in this._Event.SelectNodes(@"./EV_EXT"))
                        {
                            if (comment != null)
                            {
                                string txt = comment.GetAttribute("Comment");
                                if (!String.IsNullOrEmpty(txt)) comments.Add(txt);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return comments;
            }
            set
            {
                // Can be shortened but repetition enhanced visibility
                if (this._Event != null)
                {
                    // The matches are copied to an array before removal so that removing children
                    // does not disturb the enumeration; every EV_EXT child is replaced, not
                    // merged.
                    var comments = this._Event.SelectNodes(@"./EV_EXT").Cast<XmlNode>().ToArray();
                    foreach (XmlNode node in comments)
                    {
                        this._Event.RemoveChild(node);
                    }

                    if (value != null && value.Count > 0)
                    {
                        foreach (string comment in value)
                        {
                            if (!String.IsNullOrEmpty(comment))
                            {
                                var elem = this._Doc.CreateElement("EV_EXT");
                                if (elem != null)
                                {
                                    elem.SetAttribute("Comment", comment);
                                    this._Event.AppendChild(elem);
                                }
                            }
                        }
                    }
                }

                // The flag is set before ScatterComments, whose read of Comments would otherwise
                // run GatherComments and overwrite what was just written.
                this._IsXmlCommentUpToDate = true;
                this.ScatterComments();
            }
        }

        public string[] Names
        {
            get
            {
                string[] names = null;
                if (this._Event != null)
                {
                    var atts = this._Event.Attributes;
                    // Returns null, not an empty array, when there is no event element or it has
                    // no attributes; otherwise the names come in attribute order.
                    if (atts.Count <= 0) return names;

                    names = new string[atts.Count];
                    int i = 0;
                    foreach (XmlAttribute att in atts)
                    {
                        names[i++] = att.Name;
                    }
                }

                return names;
            }
        }

        public DateTimeOffset SentAt
        {
            get { return this._SentAt; }
            set
            {
                if (value != this._SentAt)
                {
                    this._SentAt = value;
                    // Public setter that writes the attribute at once in the same "o" format as
                    // Date.
                    this.SetValue("SentAt", value.ToString("o", CultureInfo.InvariantCulture));
                }
            }
        }

        public DateTimeOffset ReceivedAt
        {
            get { return this._ReceivedAt; }
            set
            {
                if (value != this._ReceivedAt)
                {
                    this._ReceivedAt = value;
                    // Written at once in the same "o" format, so a reparsed document gets back the
                    // same ReceivedAt.
                    this.SetValue("ReceivedAt", value.ToString("o", CultureInfo.InvariantCulture));
                }
            }
        }

        public TimeSpan ServerAdvance
        {
            get
            {
                // Both times must be set. For example, sent at 10:00:00 and received at 10:00:02
                // with a zero offset gives 2 seconds; a negative result is returned as is.
                if (this.ReceivedAt != DateTimeOffset.MinValue && this.SentAt != DateTimeOffset.MinValue)
                {
                    return (this.ReceivedAt - this.SentAt) + this._NetworkOffset;
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
        }
        #endregion
    }
}
