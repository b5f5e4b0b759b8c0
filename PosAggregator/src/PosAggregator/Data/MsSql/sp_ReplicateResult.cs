/*
 * Holds one result row of the sp_Replicate stored procedure as LINQ to SQL maps it.
 * PosStorage.Replicate casts the rows of its sp_Replicate call to IReplicateResult, which this
 * class implements. Each property carries a ColumnAttribute whose Storage names its backing field,
 * so read rows are written into the fields. Server, Source, User and StartTime are NOT NULL
 * columns. The finish and last times, the four counts, Message and Error may come back NULL and so
 * use nullable types or a nullable string.
 */
using System;

namespace PosAggregator.Data.MsSql
{
    /// <summary>
    /// Represents result of sp_Replicate method.
    /// </summary>
    public class sp_ReplicateResult : IReplicateResult
    {
        /// <summary>
        /// Filled by LINQ to SQL through the Storage name in the matching column attribute, not
        /// through the property setter.
        /// </summary>
        private int _id;

        private string _Server;

        private string _Source;

        private string _User;

        /// <summary>
        /// StartTime is a plain DateTime because its column is NOT NULL; the time and count fields
        /// after it are nullable to match columns that allow NULL.
        /// </summary>
        private System.DateTime _StartTime;

        private System.Nullable<System.DateTime> _FinishTime;

        private System.Nullable<System.DateTime> _LastTime;

        private System.Nullable<int> _EventCount;

        private System.Nullable<int> _MasterCount;

        private System.Nullable<int> _StatusLogCount;

        private System.Nullable<int> _DetailCount;

        /// <summary>
        /// _Message has no CanBeNull = false on its column, so a NULL in the row leaves it null.
        /// </summary>
        private string _Message;

        private System.Nullable<int> _Error;

        /// <summary>
        /// Initializes a new instance of the <see cref="sp_ReplicateResult"/> class.
        /// </summary>
        public sp_ReplicateResult()
        {
        }

        /// <summary>
        /// Setters here assign only when the value differs and raise no change notification, so an
        /// instance is a plain holder for one result row.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_id", DbType = "Int NOT NULL")]
        public int id
        {
            get
            {
                return this._id;
            }
            set
            {
                if ((this._id != value))
                {
                    this._id = value;
                }
            }
        }

        /// <summary>
        /// Server, Source and User are declared NOT NULL with CanBeNull = false, marking them to
        /// LINQ to SQL as never null, unlike Message.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Server", DbType = "NVarChar(255) NOT NULL", CanBeNull = false)]
        public string Server
        {
            get
            {
                return this._Server;
            }
            set
            {
                if ((this._Server != value))
                {
                    this._Server = value;
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Source", DbType = "NVarChar(255) NOT NULL", CanBeNull = false)]
        public string Source
        {
            get
            {
                return this._Source;
            }
            set
            {
                if ((this._Source != value))
                {
                    this._Source = value;
                }
            }
        }

        /// <summary>
        /// The column name is bracketed because USER is a reserved word in T-SQL; the property and
        /// field keep the plain name.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "[User]", Storage = "_User", DbType = "NVarChar(255) NOT NULL", CanBeNull = false)]
        public string User
        {
            get
            {
                return this._User;
            }
            set
            {
                if ((this._User != value))
                {
                    this._User = value;
                }
            }
        }

        /// <summary>
        /// On an instance built with the empty constructor, this holds DateTime.MinValue until a
        /// row is read into it.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_StartTime", DbType = "DateTime NOT NULL")]
        public System.DateTime StartTime
        {
            get
            {
                return this._StartTime;
            }
            set
            {
                if ((this._StartTime != value))
                {
                    this._StartTime = value;
                }
            }
        }

        /// <summary>
        /// When the row holds NULL in this column, HasValue is false; the same holds for LastTime.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_FinishTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> FinishTime
        {
            get
            {
                return this._FinishTime;
            }
            set
            {
                if ((this._FinishTime != value))
                {
                    this._FinishTime = value;
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_LastTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> LastTime
        {
            get
            {
                return this._LastTime;
            }
            set
            {
                if ((this._LastTime != value))
                {
                    this._LastTime = value;
                }
            }
        }

        /// <summary>
        /// The four counts map nullable Int columns; reading Value on a null count throws, so
        /// callers need to test HasValue first.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_EventCount", DbType = "Int")]
        public System.Nullable<int> EventCount
        {
            get
            {
                return this._EventCount;
            }
            set
            {
                if ((this._EventCount != value))
                {
                    this._EventCount = value;
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_MasterCount", DbType = "Int")]
        public System.Nullable<int> MasterCount
        {
            get
            {
                return this._MasterCount;
            }
            set
            {
                if ((this._MasterCount != value))
                {
                    this._MasterCount = value;
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_StatusLogCount", DbType = "Int")]
        public System.Nullable<int> StatusLogCount
        {
            get
            {
                return this._StatusLogCount;
            }
            set
            {
                if ((this._StatusLogCount != value))
                {
                    this._StatusLogCount = value;
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_DetailCount", DbType = "Int")]
        public System.Nullable<int> DetailCount
        {
            get
            {
                return this._DetailCount;
            }
            set
            {
                if ((this._DetailCount != value))
                {
                    this._DetailCount = value;
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Message", DbType = "NVarChar(255)")]
        public string Message
        {
            get
            {
                return this._Message;
            }
            set
            {
                if ((this._Message != value))
                {
                    this._Message = value;
                }
            }
        }

        /// <summary>
        /// Nullable like the counts; a NULL column leaves HasValue false.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Error", DbType = "Int")]
        public System.Nullable<int> Error
        {
            get
            {
                return this._Error;
            }
            set
            {
                if ((this._Error != value))
                {
                    this._Error = value;
                }
            }
        }
    }
}
