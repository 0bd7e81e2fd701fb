using System;
using System.Linq;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ManageComponentNotes
{
    /// <summary>
    /// Adds and edits a component's notes: the note is edited in its dialog (EditNoteDialog) and
    /// saved through the component service when the dialog returns true.
    /// </summary>
    public class ManageNotes
    {
        public void AddNewNote(ComponentViewModel component)
        {
            if (component?.Id == null) return;
            var note = new NoteViewModel
            {
                // Note keys are component plus Id, so a new note is numbered after the last one.
                Id = (short)(component.Notes.Select(n => (int)n.Id).DefaultIfEmpty(0).Max() + 1),
                ComponentId = component.Id.Value,
                CID = component.Cid,
                ComponentName = component.Name,
                Timestamp = DateTimeOffset.Now,
                Username = CurrentUser.Username
            };
            EditNote(note, component);
        }

        public void EditNote(NoteViewModel note, ComponentViewModel component)
        {
            if (note == null) return;
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(note) != true) return;
            ServiceLocator.Instance.GetService<IComponentService>().SaveNote(note);
            if (component != null && !component.Notes.Contains(note))
                component.Notes.Add(note);
        }

        public void RemoveNote(NoteViewModel note, ComponentViewModel component)
        {
            if (note == null) return;
            ServiceLocator.Instance.GetService<IComponentService>().RemoveNote(note);
            component?.Notes.Remove(note);
        }
    }
}
