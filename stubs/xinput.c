/* Stand-in for XInput (xinput1_4.dll), built as libxinput1_4.so beside Launcher.exe: controller 0
   reports the button bits written in hex in the file that XINPUT_STUB names; with no such file,
   it is not connected. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned int packet;
    unsigned short buttons;
    unsigned char left_trigger, right_trigger;
    short thumb_lx, thumb_ly, thumb_rx, thumb_ry;
} xinput_state;

unsigned int XInputGetState(unsigned int user, xinput_state *state)
{
    const char *path = getenv("XINPUT_STUB");
    unsigned int bits = 0;
    FILE *file;
    memset(state, 0, sizeof *state);
    if (user != 0 || path == NULL || (file = fopen(path, "r")) == NULL) return 1167; /* not connected */
    if (fscanf(file, "%x", &bits) != 1) bits = 0;
    fclose(file);
    state->buttons = (unsigned short)bits;
    return 0;
}
