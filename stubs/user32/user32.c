/* placeholder */
int ReleaseCapture(void) { return 1; }
