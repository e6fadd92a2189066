// Stands in for the update, category and history types of the Windows Update Agent COM API (WUApiLib).
using System.Collections;
using System.Collections.Generic;
using System;

namespace WUApiLib
{
    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }

    public interface ICategory
    {
        string CategoryID { get; }
        string Name { get; }
        string Description { get; }
    }

    public interface IInstallationBehavior
    {
        bool CanRequestUserInput { get; }
        InstallationImpact Impact { get; }
        InstallationRebootBehavior RebootBehavior { get; }
    }

    public interface IUpdate
    {
        IUpdateIdentity Identity { get; }
        string Title { get; }
        string Description { get; }
        StringCollection KBArticleIDs { get; }
        StringCollection MoreInfoUrls { get; }
        CategoryCollection Categories { get; }
        IInstallationBehavior InstallationBehavior { get; }
        UpdateType Type { get; }
        string MsrcSeverity { get; }
        bool IsMandatory { get; }
        bool IsHidden { get; }
        bool IsInstalled { get; }
        void AcceptEula();
    }

    public interface IUpdateHistoryEntry
    {
        IUpdateIdentity UpdateIdentity { get; }
        string Title { get; }
        string Description { get; }
        DateTime Date { get; }
        UpdateOperation Operation { get; }
        OperationResultCode ResultCode { get; }
    }

    public interface IUpdateHistoryEntry2 : IUpdateHistoryEntry
    {
        CategoryCollection Categories { get; }
    }

    public interface IUpdateHistoryEntryCollection : IEnumerable
    {
    }

    public class StringCollection : List<string>
    {
        public StringCollection(IEnumerable<string> items) : base(items) { }
    }

    public class CategoryCollection : List<ICategory>
    {
        public CategoryCollection(IEnumerable<ICategory> items) : base(items) { }
    }

    public class UpdateCollection : List<IUpdate>
    {
    }

    internal class UpdateHistoryEntryCollection : List<IUpdateHistoryEntry>, IUpdateHistoryEntryCollection
    {
        public UpdateHistoryEntryCollection(IEnumerable<IUpdateHistoryEntry> items) : base(items) { }
    }

    internal class UpdateIdentity : IUpdateIdentity
    {
        public string UpdateID { get; set; }
    }

    internal class Category : ICategory
    {
        public string CategoryID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    internal class InstallationBehavior : IInstallationBehavior
    {
        public bool CanRequestUserInput => false;
        public InstallationImpact Impact => InstallationImpact.iiNormal;
        public InstallationRebootBehavior RebootBehavior { get; set; }
    }

    internal class Update : IUpdate
    {
        public IUpdateIdentity Identity { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public StringCollection KBArticleIDs { get; set; }
        public StringCollection MoreInfoUrls { get; } = new StringCollection(new string[0]);
        public CategoryCollection Categories { get; set; }
        public IInstallationBehavior InstallationBehavior { get; set; }
        /// <summary>
        /// Every update here is software and never hidden; the Windows Update Agent reports each
        /// from the update itself.
        /// </summary>
        public UpdateType Type => UpdateType.utSoftware;
        public string MsrcSeverity { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsHidden => false;
        public bool IsInstalled { get; set; }

        // The stand-in's updates carry no licence terms to accept.
        public void AcceptEula()
        {
        }
    }

    internal class UpdateHistoryEntry : IUpdateHistoryEntry2
    {
        public IUpdateIdentity UpdateIdentity { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public UpdateOperation Operation { get; set; }
        public OperationResultCode ResultCode { get; set; }
        public CategoryCollection Categories { get; set; }
    }
}
