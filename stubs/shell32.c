/* Linux stand-in for shell32.dll (FileAssociationService): no Explorer shell to notify
   or to show its Open With dialog; each function does nothing and returns success. */
void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2) { }
int SHOpenWithDialog(void *hwndParent, const void *info) { return 0; }
