/* Linux stand-in for uxtheme.dll (SetWindowTheme, MainForm.ApplyScrollBarTheme):
   there are no visual-style themes to switch; it does nothing and returns S_OK. */
int SetWindowTheme(void *hwnd, const void *subAppName, const void *subIdList) { return 0; }
