/* Stand-in for wtsapi32.dll (Terminal Services) on Linux: tells a remote session from the console.
 * A process started from a remote login (SSH_CONNECTION in its environment) is in an RDP session. */
#include <stdlib.h>

#define WTSClientProtocolType 16

int WTSQuerySessionInformationA(void *server, int sessionId, int infoClass, char **buffer, unsigned int *bytes) {
	unsigned short *protocol;
	if (infoClass != WTSClientProtocolType)
		return 0;
	protocol = malloc(sizeof *protocol);
	*protocol = getenv("SSH_CONNECTION") ? 2 : 0; /* 2: RDP, 0: the console */
	*buffer = (char *)protocol;
	*bytes = sizeof *protocol;
	return 1;
}

void WTSFreeMemory(void *memory) {
	free(memory);
}
