/*
 * Stand-in for advapi32.dll's SetServiceStatus, which Mono does not have: the service reports
 * start and stop pending through it. It writes the reported state and wait hint as one line to
 * stderr and returns TRUE. Built with gcc into libadvapi32.so.
 */
#include <stdio.h>

/* The SERVICE_STATUS fields, in their native order. */
struct service_status
{
    int service_type;
    int current_state;
    int controls_accepted;
    int win32_exit_code;
    int service_specific_exit_code;
    int check_point;
    int wait_hint;
};

int SetServiceStatus( void *handle, const struct service_status *status )
{
    fprintf( stderr, "SetServiceStatus: state=%d wait_hint=%d\n",
             status->current_state, status->wait_hint );
    return 1;
}
