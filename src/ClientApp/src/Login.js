import { useState } from 'react';

const query = new URLSearchParams(window.location.search);
const returnUrl = query.get('ReturnUrl') || query.get('returnUrl') || '';

export default function Login() {
  const [username, setUsername] = useState('');
  const [password, setPassword] = useState('');
  const [error, setError] = useState('');
  const [busy, setBusy] = useState(false);

  const send = async (url, isCancel) => {
    setBusy(true);
    setError('');
    try {
      const response = await fetch(url, {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ Username: username, Password: password, ReturnUrl: returnUrl })
      });
      const result = await response.json();
      if (result.redirectUrl && (isCancel || result.status === 'SUCCESS')) {
        window.location.href = result.redirectUrl;
        return;
      }
      setError(result.error_description || 'Sign-in failed');
    } catch {
      setError('Sign-in failed: no valid answer from the server');
    }
    setBusy(false);
  };

  const onSubmit = (e) => {
    e.preventDefault();
    send('/api/authenticate', false);
  };

  return (
    <form onSubmit={onSubmit}>
      <h1>Sign in</h1>
      <p>
        <label>
          User name{' '}
          <input value={username} onChange={(e) => setUsername(e.target.value)} autoComplete="username" autoFocus />
        </label>
      </p>
      <p>
        <label>
          Password{' '}
          <input type="password" value={password} onChange={(e) => setPassword(e.target.value)} autoComplete="current-password" />
        </label>
      </p>
      {error && <p role="alert">{error}</p>}
      <button type="submit" disabled={busy}>Login</button>{' '}
      <button type="button" disabled={busy} onClick={() => send('/api/authenticate/cancel', true)}>Cancel</button>
    </form>
  );
}
