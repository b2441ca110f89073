<?php
// Stand-in for the web application's setalarm.php (a host, not part of this project): 001 posts
// the alarm state a device has taken as JSON in the form field "data". It is appended to
// alarms.txt beside this file; the reply's result is 1 when company, ipdl_id and state came and
// were stored, else 0.
$alarm = json_decode(isset($_POST['data']) ? $_POST['data'] : '', true);
$result = 0;
if (is_array($alarm) && isset($alarm['company'], $alarm['ipdl_id'], $alarm['state'])) {
    $line = json_encode($alarm) . "\n";
    $result = file_put_contents(__DIR__ . '/alarms.txt', $line, FILE_APPEND | LOCK_EX) === strlen($line) ? 1 : 0;
}
header('Content-Type: application/json');
echo json_encode(array('result' => $result));
