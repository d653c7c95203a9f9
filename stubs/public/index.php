<?php
// Stand-in for the POS web application, which is not in this repository and is not rebuilt.
// ZenbeDex runs this file as the router script of `php -S`, so that the window it opens has a
// login page to show. It has no login logic, no session and no database.

if (parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH) !== '/login') {
    http_response_code(404);
    echo "Not Found\n";
    return;
}
?>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8">
    <title>ZenbeDex POS - Login</title>
</head>
<body>
    <h1>ZenbeDex POS</h1>
    <form method="post" action="/login">
        <label>User name <input type="text" name="username"></label>
        <label>Password <input type="password" name="password"></label>
        <button type="submit">Log in</button>
    </form>
</body>
</html>
