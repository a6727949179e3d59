namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// The package events of the current analytics session, i.e. of Session.Controller.
    /// </summary>
    public static class PkgEventsList
    {
        /// <summary>
        /// Puts the event in the session's record. An event is kept once: Session.NewPkgEvent
        /// already records every event it opens, so adding such an event again, for example after
        /// closing it, changes nothing. A null event is ignored.
        /// </summary>
        /// <param name="pkgEvent">The event to record.</param>
        public static void Add(PkgEvent pkgEvent)
        {
            Session.Controller.AddPkgEvent(pkgEvent);
        }
    }
}
