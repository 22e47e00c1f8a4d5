/* Linux stand-in for imm32.dll (ImeController): no Windows input-method context;
   each function does nothing and returns success (a non-zero context handle, TRUE). */
void *ImmGetContext(void *hwnd) { return (void *)1; }
int ImmReleaseContext(void *hwnd, void *himc) { return 1; }
int ImmSetCompositionWindow(void *himc, const void *form) { return 1; }
int ImmSetCompositionFont(void *himc, const void *logFont) { return 1; }
